// Stand-in for the game's server: talents, achievements and titles.
using Priviria.V1;

namespace Selbevan.GameServer
{
    public sealed partial class World
    {
        const long TalentRespecCost = 100;

        /// <summary>The talent and title intents; false for any other.</summary>
        bool HandleProgress(Pilot pilot, ClientMessage message)
        {
            switch (message.PayloadCase)
            {
                case ClientMessage.PayloadOneofCase.SetActiveTitle:
                    string title = message.SetActiveTitle.TitleId;
                    string reason = title.Length > 0 && !pilot.State.UnlockedTitleIds.Contains(title) ? "title_locked" : "";
                    if (reason.Length == 0) pilot.State.ActiveTitleId = title;
                    pilot.Dirty = true;
                    Answer(pilot, new ServerMessage { SetActiveTitleResult = new SetActiveTitleResult { Reason = reason } });
                    return true;
                case ClientMessage.PayloadOneofCase.ShopAction when message.ShopAction.Kind == ShopActionKind.SpendTalent
                        || message.ShopAction.Kind == ShopActionKind.RespecTalents:
                    var result = new ShopResult { Kind = message.ShopAction.Kind, Currency = Currency.Money };
                    result.Reason = Talent(pilot, message.ShopAction, result);
                    pilot.Dirty = true;
                    Answer(pilot, new ServerMessage { ShopResult = result });
                    return true;
            }
            return false;
        }

        /// <summary>The talent points: earned by level from the catalogue's first point level, less those spent.</summary>
        void Talents(PlayerState state)
        {
            int levels = state.Level - Catalogue.TalentFirstPointLevel + 1;
            state.TalentPointsTotal = Math.Max(0, levels) * Catalogue.TalentPointsPerLevel;
            int spent = state.Talents.Sum(t => t.Rank * Math.Max(1, TalentDef(t.TalentId)?.CostPerRank ?? 1));
            state.TalentPointsFree = Math.Max(0, state.TalentPointsTotal - spent);
            state.TalentRespecCost = TalentRespecCost;
        }

        TalentInfo TalentDef(string id) => Catalogue.Talents.FirstOrDefault(t => t.Id == id);

        static int RankOf(PlayerState state, string talentId) => state.Talents.FirstOrDefault(t => t.TalentId == talentId)?.Rank ?? 0;

        string Talent(Pilot pilot, ShopAction action, ShopResult result)
        {
            PlayerState state = pilot.State;
            Talents(state);
            if (action.Kind == ShopActionKind.RespecTalents)
            {
                if (state.Talents.Count == 0) return "nothing_to_reset";
                return Pay(state, result, TalentRespecCost, () => state.Talents.Clear());
            }
            TalentInfo talent = TalentDef(action.TalentId);
            if (talent == null) return "unknown_item";
            int rank = RankOf(state, talent.Id);
            if (rank >= talent.MaxRank) return "talent_maxed";
            if (talent.Requires.Any(r => RankOf(state, r) < (TalentDef(r)?.MaxRank ?? 0))) return "talent_locked";
            if (state.TalentPointsFree < Math.Max(1, talent.CostPerRank)) return "no_talent_points";
            TalentRank held = state.Talents.FirstOrDefault(t => t.TalentId == talent.Id);
            if (held == null) state.Talents.Add(held = new TalentRank { TalentId = talent.Id });
            held.Rank++;
            return "";
        }

        /// <summary>Count toward the achievements of this kind; each stage reached pays and may unlock a title.</summary>
        void Achieve(Pilot pilot, AchievementConditionKind kind, string target, long amount)
        {
            PlayerState state = pilot.State;
            foreach (AchievementInfo achievement in Catalogue.Achievements)
            {
                if (achievement.ConditionKind != kind || (achievement.ConditionTarget.Length > 0 && achievement.ConditionTarget != target)) continue;
                AchievementProgressInfo progress = state.AchievementProgress.FirstOrDefault(a => a.AchievementId == achievement.Id);
                if (progress == null) state.AchievementProgress.Add(progress = new AchievementProgressInfo { AchievementId = achievement.Id });
                progress.Count += amount;
                while (progress.StagesCompleted < achievement.Stages.Count && progress.Count >= achievement.Stages[progress.StagesCompleted].Count)
                {
                    AchievementStageInfo stage = achievement.Stages[progress.StagesCompleted++];
                    Reward(pilot, stage.RewardMoney, stage.RewardXp);
                    if (stage.RewardTitleId.Length > 0 && !state.UnlockedTitleIds.Contains(stage.RewardTitleId))
                        state.UnlockedTitleIds.Add(stage.RewardTitleId);
                }
                pilot.Dirty = true;
            }
        }

        /// <summary>A sector entered (joining, a portal, a respawn): its achievements and the social states.</summary>
        void Entered(Pilot pilot)
        {
            Achieve(pilot, AchievementConditionKind.EnterSector, pilot.Sector.Id, 1);
            if (pilot.Link != null) SendSocial(pilot);
        }
    }
}
