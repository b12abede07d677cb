/*
 * Builds a case-insensitive table of category labels in layers: English first, then the chosen
 * language's built-in table, then pairs from a per-language JSON file, with each later layer
 * overwriting earlier keys. The language code comes from the setting; if the setting is empty or
 * "auto", it comes from the game's selected language. Load rebuilds the table only when the
 * resolved code changes, and Label falls back to the category id.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MireNex
{
    // Per-category display names: built-in English, then the built-in language, then an override file.
    public sealed class Localizer
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// Ignoring case means "Copper" and "copper" reach the same entry, both for lookups and for
        /// overrides.
        /// </summary>
        private readonly Dictionary<string, string> _active = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string CurrentLanguage { get; private set; }
        public static readonly string TranslationsFolder =
            Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "MireNex"), "translations");

        public Localizer(ManualLogSource log) { _log = log; }

        public bool Load(string setting)
        {
            string code = ResolveCode(setting);
            // ResolveCode never returns null, so the first call always builds the table; later
            // calls return false and keep the table while the code is the same.
            if (code == CurrentLanguage) return false;

            _active.Clear();
            // English goes in first so that any key a language lacks still shows an English label.
            Merge(Translations.BuiltIn["en"]);
            Dictionary<string, string> builtIn;
            // A code with no built-in table, such as "xx", gets English plus any xx.json file, so
            // a file alone can add a language.
            if (Translations.BuiltIn.TryGetValue(code, out builtIn)) Merge(builtIn);
            MergeOverrideFile(code);

            CurrentLanguage = code;
            _log.LogInfo("Pin names language: " + code);
            return true;
        }

        public string Label(string categoryId)
        {
            string s;
            // Empty values count as missing; for example, an override mapping "Copper" to "" makes
            // Label("Copper") return "Copper".
            return _active.TryGetValue(categoryId, out s) && !string.IsNullOrEmpty(s) ? s : categoryId;
        }

        private void Merge(Dictionary<string, string> source)
        {
            foreach (KeyValuePair<string, string> kv in source) _active[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Matches each "key": "value" pair of string literals anywhere in the text, escaped quotes
        /// included; nesting is ignored and pairs with non-string values are skipped.
        /// </summary>
        private static readonly Regex JsonPair = new Regex("\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");

        private void MergeOverrideFile(string code)
        {
            string file = Path.Combine(TranslationsFolder, code + ".json");
            if (!File.Exists(file)) return;
            // Pairs merged before a read or unescape error stay in the table.
            try
            {
                int n = 0;
                foreach (Match m in JsonPair.Matches(File.ReadAllText(file)))
                {
                    string name = Regex.Unescape(m.Groups[1].Value).Trim();
                    // Keys are trimmed but values are not, so spacing inside a label is kept.
                    _active[name] = Regex.Unescape(m.Groups[2].Value);
                    n++;
                }
                _log.LogInfo("Loaded " + n + " pin names from " + file);
            }
            catch (Exception e)
            {
                _log.LogWarning("Could not read " + file + ": " + e.Message);
            }
        }

        private static string ResolveCode(string setting)
        {
            // For example, " DE " becomes "de", while "Auto" or an empty setting defers to the
            // game's language.
            string s = (setting ?? "").Trim().ToLowerInvariant();
            if (s.Length > 0 && s != "auto") return s;
            return FromGameLanguage(GameLanguage());
        }

        private static string FromGameLanguage(string name)
        {
            if (string.IsNullOrEmpty(name)) return "en";
            name = name.ToLowerInvariant();
            // Prefix tests let a longer language name that starts with one of these words map to
            // the same code.
            if (name.StartsWith("russian")) return "ru";
            if (name.StartsWith("french")) return "fr";
            if (name.StartsWith("german")) return "de";
            if (name.StartsWith("spanish")) return "es";
            if (name.StartsWith("polish")) return "pl";
            if (name.StartsWith("chinese")) return "zh";
            if (name.StartsWith("portuguese")) return "pt";
            return "en";
        }

        private static string GameLanguage()
        {
            try
            {
                // The type is looked up by name; if it is absent, t is null and the
                // null-conditional calls fall through to the stored preference.
                Type t = Type.GetType("Localization, assembly_guiutils");
                object inst = t?.GetProperty("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null, null);
                System.Reflection.MethodInfo m = t?.GetMethod("GetSelectedLanguage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // A non-string result becomes null, which FromGameLanguage turns into "en".
                if (inst != null && m != null) return m.Invoke(inst, null) as string;
            }
            catch { }
            // Reached when the type, property or method is missing, or when any of those calls
            // throws.
            return PlayerPrefs.GetString("language", "English");
        }
    }
}
