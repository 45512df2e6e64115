/*
 * Holds the fixed colour tokens and pixel spacing steps, and maps colour names sent by the server
 * to colours through Token. Hex parses each colour from its literal when the class initialises.
 * Named is built from the fields above it, which works because static initialisers run in
 * declaration order; if Named were moved above those fields, its token entries would be filled
 * before the fields are set. HullColor blends three of the state colours by a hull share.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selbevan.Client
{
    /// The colour tokens and spacing steps of the interface and the world.
    public static class Theme
    {
        // Surfaces.
        public static readonly Color SurfaceVoid = Hex("#05070C");
        public static readonly Color SurfaceInset = Hex("#0E141D");
        /// <summary>
        /// This literal has eight hex digits, and TryParseHtmlString reads the last pair as the
        /// alpha.
        /// </summary>
        public static readonly Color SurfaceOverlay = Hex("#0B1018E6");

        // Text.
        public static readonly Color TextPrimary = Hex("#E8EDF5");
        public static readonly Color TextSecondary = Hex("#A9B4C4");
        public static readonly Color TextMuted = Hex("#6B7686");
        /// <summary>
        /// TextInverse and SurfaceOverlay have no entries in Named, so Token cannot return them by
        /// name.
        /// </summary>
        public static readonly Color TextInverse = Hex("#0A0E14");

        // States.
        public static readonly Color Accent = Hex("#4FC3F7");
        public static readonly Color Info = Hex("#5AA9FF");
        public static readonly Color Success = Hex("#43D68B");
        public static readonly Color Warning = Hex("#F5B942");
        public static readonly Color Danger = Hex("#FF5A5F");

        // Values.
        public static readonly Color ValueCredits = Hex("#F2C94C");
        public static readonly Color ValuePremium = Hex("#C38BFF");
        public static readonly Color ValueCargo = Hex("#7FD6C2");

        // Vitals.
        public static readonly Color VitalHull = Hex("#5EE08F");
        public static readonly Color VitalShield = Hex("#4FB8FF");
        public static readonly Color VitalEnergy = Hex("#FFD84A");

        // Entities in the world.
        public static readonly Color EntityPlatform = Hex("#8FA3BF");
        public static readonly Color EntityResource = Hex("#7FE0D0");
        public static readonly Color EntityHostile = Hex("#FF5A5F");
        public static readonly Color EntityFriendly = Hex("#5EE08F");

        // Effects.
        public static readonly Color FxHit = Hex("#FFB066");
        public static readonly Color FxRespawn = Hex("#7FDBFF");
        public static readonly Color FxLaserCore = Hex("#FFF2E0");
        public static readonly Color FxDestroy = Hex("#FF8A3D");

        // Spacing steps in pixels.
        public const float SP2 = 2f;
        public const float SP3 = 3f;
        public const float SP6 = 6f;
        public const float SP8 = 8f;
        public const float SP10 = 10f;
        public const float SP12 = 12f;
        public const float SP14 = 14f;
        public const float SP16 = 16f;
        public const float SP18 = 18f;

        /// Named colours a server-side colour token (faction, resource) may name, besides the tokens above.
        static readonly Dictionary<string, Color> Named = new Dictionary<string, Color>
        {
            { "red", Hex("#FF5A5F") },
            { "orange", Hex("#FF8A3D") },
            { "amber", Hex("#F5B942") },
            { "yellow", Hex("#FFD84A") },
            { "green", Hex("#43D68B") },
            { "teal", Hex("#2CC9B5") },
            { "cyan", Hex("#4FC3F7") },
            { "blue", Hex("#4F86FF") },
            { "violet", Hex("#9B7BFF") },
            { "purple", Hex("#C38BFF") },
            { "pink", Hex("#FF7AC6") },
            { "white", Hex("#E8EDF5") },
            { "grey", Hex("#8FA3BF") },
            { "gray", Hex("#8FA3BF") },
            { "surfacevoid", SurfaceVoid },
            { "surfaceinset", SurfaceInset },
            { "textprimary", TextPrimary },
            { "textsecondary", TextSecondary },
            { "textmuted", TextMuted },
            { "accent", Accent },
            { "info", Info },
            { "success", Success },
            { "warning", Warning },
            { "danger", Danger },
            { "valuecredits", ValueCredits },
            { "valuepremium", ValuePremium },
            { "valuecargo", ValueCargo },
            { "vitalhull", VitalHull },
            { "vitalshield", VitalShield },
            { "vitalenergy", VitalEnergy },
            { "entityplatform", EntityPlatform },
            { "entityresource", EntityResource },
            { "entityhostile", EntityHostile },
            { "entityfriendly", EntityFriendly },
        };

        /// The colour a token names: a hex value ("#RRGGBB"), a token above in any spelling
        /// ("value-premium", "valuePremium", "color.value_premium") or a plain colour name ("teal").
        /// An unknown token gives TextSecondary.
        public static Color Token(string token)
        {
            // Null or empty input gets the same fallback as an unknown token.
            if (string.IsNullOrEmpty(token))
            {
                return TextSecondary;
            }
            // Only a leading '#' triggers the hex parse. A '#' string that does not parse goes on
            // to the name lookup, fails there and returns TextSecondary.
            if (token[0] == '#' && ColorUtility.TryParseHtmlString(token, out Color hex))
            {
                return hex;
            }
            // Spellings are normalised here: "Value-Premium" and "value_premium" both become
            // "valuepremium".
            string key = token.ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
            // Only the part after the last dot counts, so "color.value_premium" becomes
            // "valuepremium" and any prefix before a dot is dropped.
            int dot = key.LastIndexOf('.');
            if (dot >= 0)
            {
                key = key.Substring(dot + 1);
            }
            // A leading "color" is stripped, so "colorAccent" finds "accent". The length check
            // keeps a bare "color" whole, and that key is then unknown.
            if (key.StartsWith("color") && key.Length > 5)
            {
                key = key.Substring(5);
            }
            return Named.TryGetValue(key, out Color named) ? named : TextSecondary;
        }

        /// Hull colour for a share of hull left: green when whole, amber at half, red when nearly gone.
        public static Color HullColor(float share)
        {
            // Shares out of range are clamped, so -1 shows Danger and 2 shows VitalHull.
            share = Mathf.Clamp01(share);
            // The result is two linear halves. A share of 0.75 gives (0.75 - 0.5) * 2 = 0.5,
            // midway from Warning to VitalHull. A share of 0.25 gives 0.25 * 2 = 0.5, midway from
            // Danger to Warning. Exactly 0.5 is pure Warning.
            return share >= 0.5f
                ? Color.Lerp(Warning, VitalHull, (share - 0.5f) * 2f)
                : Color.Lerp(Danger, Warning, share * 2f);
        }

        static Color Hex(string hex)
        {
            // Parses a #RRGGBB or #RRGGBBAA literal into a Color.
            ColorUtility.TryParseHtmlString(hex, out Color color);
            return color;
        }
    }
}
