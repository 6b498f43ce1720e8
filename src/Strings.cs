using System;
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace SkinCollection
{
    /// <summary>
    /// The mod's own texts, in the language of the game's selected locale. A language or key it lacks falls
    /// back to English.
    /// </summary>
    public static class Strings
    {
        /// <summary>Raised after the game's language changed, so open texts can be rewritten.</summary>
        public static event Action LanguageChanged;

        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "Title", "Skin Collection" },
            { "ShowUnobtainableRow", "Show unobtainable skins" },
            { "HoldTag", "(hold)" },
            { "HintPress", "Press {0} to open your skin collection." },
            { "HintHold", "Hold {0} to open your skin collection." },
            { "HintUnbound", "Bind a key to \"{0}\" in the Controls menu to open your skin collection." },
            { "ShowUnobtainable", "Show unobtainable {0}" },
            { "HideUnobtainable", "Hide unobtainable {0}" },
            { "TotalSkins", "Total: {0} / {1}" },
            { "Page", "Page {0} / {1}" },
            { "Default", "Default" },
            { "Unobtainable", "Unobtainable" },
            { "Common", "Common" },
            { "Rare", "Rare" },
            { "Legendary", "Legendary" },
            { "ListSeparator", ", " },
            { "Island", "Island {0}" },
            { "Islands", "Islands {0}" },
            { "BowIsland", "Bow Loot Chest" },
        };

        private static readonly Dictionary<string, string> German = new Dictionary<string, string>
        {
            { "Title", "Skin-Sammlung" },
            { "ShowUnobtainableRow", "Unerhältliche Skins zeigen" },
            { "HoldTag", "(halten)" },
            { "HintPress", "Drücke {0}, um deine Skin-Sammlung zu öffnen." },
            { "HintHold", "Halte {0}, um deine Skin-Sammlung zu öffnen." },
            { "HintUnbound", "Belege im Steuerungsmenü eine Taste für \"{0}\", um deine Skin-Sammlung zu öffnen." },
            { "ShowUnobtainable", "Unerhältliche zeigen {0}" },
            { "HideUnobtainable", "Unerhältliche ausblenden {0}" },
            { "TotalSkins", "Gesamt: {0} / {1}" },
            { "Page", "Seite {0} / {1}" },
            { "Default", "Standard" },
            { "Unobtainable", "Unerhältlich" },
            { "Common", "Gewöhnlich" },
            { "Rare", "Selten" },
            { "Legendary", "Legendär" },
            { "Island", "Insel {0}" },
            { "Islands", "Inseln {0}" },
            { "BowIsland", "Bogen-Beutetruhe" },
        };

        /// <summary>By the language part of the locale code, so "de" and "de-AT" both get German.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Languages =
            new Dictionary<string, Dictionary<string, string>>
            {
                { "en", English },
                { "de", German },
            };

        static Strings()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        }

        private static void OnLocaleChanged(Locale locale) => LanguageChanged?.Invoke();

        public static string Get(string key)
        {
            string code = LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
            if (Languages.TryGetValue(code.Split('-')[0], out var table) && table.TryGetValue(key, out string text))
                return text;
            // A key missing from English too is shown as it is, so a gap is visible rather than empty.
            return English.TryGetValue(key, out text) ? text : key;
        }

        public static string Get(string key, params object[] args) => string.Format(Get(key), args);
    }
}
