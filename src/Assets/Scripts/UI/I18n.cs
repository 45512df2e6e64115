using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Selbevan.Client
{
    /// <summary>
    /// The client's texts in English and German. The tables are
    /// <c>Resources/I18n/&lt;locale&gt;.txt</c>: one <c>key = text</c> a line, <c>#</c> comments,
    /// blank lines ignored, <c>\n</c> a line break. A key missing from the current table falls
    /// back to English, then to the key itself. The chosen locale is kept in PlayerPrefs.
    /// </summary>
    public static class I18n
    {
        const string PrefKey = "locale";
        const string Fallback = "en";
        static readonly string[] Locales = { "en", "de" };

        static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
        static Dictionary<string, string> current;

        /// <summary>The current locale code: "en" or "de".</summary>
        public static string Locale { get; private set; } = Fallback;

        /// <summary>Loads the tables and picks the kept locale, else the system language, else English.</summary>
        public static void Init()
        {
            Load();
            string code = PlayerPrefs.GetString(PrefKey, "");
            if (!tables.ContainsKey(code))
            {
                code = Application.systemLanguage == SystemLanguage.German ? "de" : Fallback;
            }
            Use(code);
        }

        /// <summary>Switches the language; an unknown code means English. The choice is kept.</summary>
        public static void SetLocale(string code)
        {
            Load();
            code = (code ?? "").Trim().ToLowerInvariant();
            Use(tables.ContainsKey(code) ? code : Fallback);
            PlayerPrefs.SetString(PrefKey, Locale);
            PlayerPrefs.Save();
        }

        /// <summary>The text of a key with its <c>{name}</c> placeholders filled.</summary>
        public static string T(string key, params (string name, object value)[] args)
        {
            string text = Lookup(key) ?? key ?? "";
            if (args == null) return text;
            foreach (var (name, value) in args)
            {
                text = text.Replace("{" + name + "}", Format(value));
            }
            return text;
        }

        /// <summary>Whether the current table or the English one holds the key.</summary>
        public static bool Has(string key)
        {
            return Lookup(key) != null;
        }

        /// <summary>
        /// The name of a catalogue definition: the text of <c>category.key</c>, or of the key itself
        /// when it is already a full key; the key unchanged when neither has a text.
        /// </summary>
        public static string Def(string category, string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? "";
            return Lookup(category + "." + key) ?? Lookup(key) ?? key;
        }

        /// <summary>A whole number with the locale's digit grouping: "12,345" or "12.345".</summary>
        public static string Number(long n)
        {
            string text = n.ToString("#,0", CultureInfo.InvariantCulture);
            return Locale == "de" ? text.Replace(',', '.') : text;
        }

        /// <summary>The text of a server error code (<c>errors.CODE</c>), or a generic one.</summary>
        public static string ApiError(string code)
        {
            string key = "errors." + code;
            return !string.IsNullOrEmpty(code) && Has(key) ? T(key) : T("errors.generic");
        }

        static string Format(object value)
        {
            switch (value)
            {
                case null: return "";
                case float f: return Decimal(f.ToString("0.##", CultureInfo.InvariantCulture));
                case double d: return Decimal(d.ToString("0.##", CultureInfo.InvariantCulture));
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        static string Decimal(string text)
        {
            return Locale == "de" ? text.Replace('.', ',') : text;
        }

        static string Lookup(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (current == null) Init();
            if (current.TryGetValue(key, out string text)) return text;
            return tables.TryGetValue(Fallback, out var en) && en.TryGetValue(key, out text) ? text : null;
        }

        static void Use(string code)
        {
            Locale = code;
            current = tables[code];
        }

        static void Load()
        {
            if (tables.Count > 0) return;
            foreach (string code in Locales)
            {
                var asset = Resources.Load<TextAsset>("I18n/" + code);
                tables[code] = Parse(asset != null ? asset.text : "");
            }
        }

        static Dictionary<string, string> Parse(string source)
        {
            var table = new Dictionary<string, string>();
            foreach (string raw in source.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                table[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim().Replace("\\n", "\n");
            }
            return table;
        }
    }
}
