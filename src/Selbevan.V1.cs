/*
 * Defines three integer-backed protobuf enumerations: codes for system messages, kinds of trade
 * action and trade statuses. Each member's OriginalName attribute keeps its schema name (for
 * example TRADE_STATUS_OPEN for Open), which Google.Protobuf uses when mapping enum values to and
 * from text and JSON.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Selbevan.V1 {

/// <summary>
/// Values run from 0 to 13 with no gaps; protobuf enums are open, so a parsed field can still hold
/// an undeclared number and switches on it need a default branch.
/// </summary>
public enum SystemMessageCode : int { [pbr::OriginalName("SYSTEM_MESSAGE_CODE_UNSPECIFIED")] Unspecified = 0, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_SPAWNED")] BossSpawned = 1, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_BOSS_DEFEATED")] BossDefeated = 2, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_ELITE_SPAWNED")] EliteSpawned = 3, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_ELITE_DEFEATED")] EliteDefeated = 4, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_FACTION_CONTROL_CHANGED")] FactionControlChanged = 5, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_FACTION_CONTROL_DEFENDED")] FactionControlDefended = 6, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_FACTION_CONTROL_NONE")] FactionControlNone = 7, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_OPERATOR")] Operator = 8, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_SEASON_ENDED")] SeasonEnded = 9, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_AFK_WARNING")] AfkWarning = 10, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_WORLD_EVENT_STARTED")] WorldEventStarted = 11, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_WORLD_EVENT_ENDED")] WorldEventEnded = 12, [pbr::OriginalName("SYSTEM_MESSAGE_CODE_TERRITORY_CONTROL_CHANGED")] TerritoryControlChanged = 13 }
/// <summary>
/// Unspecified (0) is what an unset field reads as, so only values 1 to 5 name an actual action.
/// </summary>
public enum TradeActionKind : int { [pbr::OriginalName("TRADE_ACTION_KIND_UNSPECIFIED")] Unspecified = 0, [pbr::OriginalName("TRADE_ACTION_KIND_PROPOSE")] Propose = 1, [pbr::OriginalName("TRADE_ACTION_KIND_ACCEPT")] Accept = 2, [pbr::OriginalName("TRADE_ACTION_KIND_UPDATE_OFFER")] UpdateOffer = 3, [pbr::OriginalName("TRADE_ACTION_KIND_CONFIRM")] Confirm = 4, [pbr::OriginalName("TRADE_ACTION_KIND_CANCEL")] Cancel = 5 }
/// <summary>
/// Besides the zero default, only Pending (1) and Open (2) are declared.
/// </summary>
public enum TradeStatus : int { [pbr::OriginalName("TRADE_STATUS_UNSPECIFIED")] Unspecified = 0, [pbr::OriginalName("TRADE_STATUS_PENDING")] Pending = 1, [pbr::OriginalName("TRADE_STATUS_OPEN")] Open = 2 }

}
