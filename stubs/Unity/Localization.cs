// Stand-in for Unity Localization (com.unity.localization): locales, the selected locale, string tables filled
// by the game, localized strings and the component that writes one into its text.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code;
        public LocaleIdentifier(string code) { Code = code; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier;

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }

    [Serializable]
    public class LocalizedString
    {
        public string TableReference;
        public string TableEntryReference;

        public LocalizedString() { }

        public LocalizedString(string table, string entry)
        {
            TableReference = table;
            TableEntryReference = entry;
        }

        /// <summary>The entry in the selected locale's table, else in English's, formatted with the arguments.</summary>
        public string GetLocalizedString(params object[] arguments)
        {
            string code = LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
            if (!Lookup(code, out string value) && !Lookup("en", out value)) return "";
            return arguments != null && arguments.Length > 0 ? string.Format(value, arguments) : value;
        }

        private bool Lookup(string code, out string value)
        {
            value = null;
            return TableEntryReference != null && LocalizationSettings.StringTables.TryGetValue(code, out var table)
                && table.TryGetValue(TableEntryReference, out value);
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        private static Locale _selected;

        /// <summary>Stand-in member: per locale code, the game's strings by key.</summary>
        public static readonly Dictionary<string, Dictionary<string, string>> StringTables = new Dictionary<string, Dictionary<string, string>>();

        public static event Action<Locale> SelectedLocaleChanged;

        public static Locale SelectedLocale
        {
            get => _selected;
            set
            {
                if (_selected == value) return;
                _selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference = new LocalizedString();

        /// <summary>Writes the string, in the selected language, into the text on this GameObject.</summary>
        public void RefreshString()
        {
            TMP_Text text = GetComponent<TMP_Text>();
            if (text != null) text.text = StringReference.GetLocalizedString();
        }

        private void OnEnable()
        {
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
            RefreshString();
        }

        private void OnDisable() => LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        private void OnLocaleChanged(Locale locale) => RefreshString();
    }
}
