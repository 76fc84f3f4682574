// Stands in for Unity's Localization package: string tables are assets of the asset catalogue (type
// UnityEngine.Localization.Tables.StringTable); the locales are those the tables are written in (English where there
// are none). A table the catalogue does not hold answers every key with the key itself, and so does a LocalizedString
// whose table holds no entry for it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityStubs;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        [SerializeField] private string m_Code;

        public LocaleIdentifier(string code)
        {
            m_Code = code ?? "";
        }

        public string Code => m_Code ?? "";

        public bool Equals(LocaleIdentifier other) => Code == other.Code;

        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);

        public override int GetHashCode() => Code.GetHashCode();

        public override string ToString()
        {
            try
            {
                return $"{CultureInfo.GetCultureInfo(Code).EnglishName}({Code})";
            }
            catch (CultureNotFoundException)
            {
                return $"({Code})";
            }
        }
    }

    public class Locale : ScriptableObject
    {
        [SerializeField] private LocaleIdentifier m_Identifier;

        public LocaleIdentifier Identifier
        {
            get => m_Identifier;
            set => m_Identifier = value;
        }

        public string LocaleName
        {
            get => name;
            set => name = value;
        }

        internal static Locale Create(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = new LocaleIdentifier(code);
            locale.name = locale.m_Identifier.ToString();
            return locale;
        }

        public override string ToString() => name;
    }

    [Serializable]
    public class LocalizedString
    {
        [SerializeField] private TableReference m_TableReference;
        [SerializeField] private TableEntryReference m_TableEntryReference;

        public LocalizedString()
        {
        }

        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            m_TableReference = tableReference;
            m_TableEntryReference = entryReference;
        }

        public TableReference TableReference
        {
            get => m_TableReference;
            set => m_TableReference = value;
        }

        public TableEntryReference TableEntryReference
        {
            get => m_TableEntryReference;
            set => m_TableEntryReference = value;
        }

        public string GetLocalizedString()
        {
            StringTable table = LocalizationSettings.StringDatabase.TableFor(m_TableReference.TableCollectionName,
                LocalizationSettings.SelectedLocale);
            StringTableEntry entry = m_TableEntryReference.Key != null
                ? table[m_TableEntryReference.Key]
                : table[m_TableEntryReference.KeyId];
            return entry?.Value ?? m_TableEntryReference.ToString();
        }
    }

    [Serializable]
    public class LocalizedStringTable
    {
        [SerializeField] private TableReference m_TableReference;

        public TableReference TableReference
        {
            get => m_TableReference;
            set => m_TableReference = value;
        }

        public AsyncOperationHandle<StringTable> GetTableAsync() => LocalizationSettings.StringDatabase.GetTableAsync(m_TableReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference
    {
        [SerializeField] private string m_TableCollectionName;

        public string TableCollectionName => m_TableCollectionName ?? "";

        public static implicit operator TableReference(string tableCollectionName) =>
            new TableReference { m_TableCollectionName = tableCollectionName };
    }

    [Serializable]
    public struct TableEntryReference
    {
        [SerializeField] private long m_KeyId;
        [SerializeField] private string m_Key;

        public long KeyId => m_KeyId;

        public string Key => string.IsNullOrEmpty(m_Key) ? null : m_Key;

        public override string ToString() => Key ?? m_KeyId.ToString();
    }

    public class StringTableEntry
    {
        internal StringTableEntry(string key, long keyId, string value)
        {
            Key = key;
            KeyId = keyId;
            Value = value;
        }

        public string Key { get; }

        public long KeyId { get; }

        public string Value { get; set; }

        public string GetLocalizedString(params object[] args)
        {
            if (args == null || args.Length == 0 || Value == null)
                return Value;
            // Only string.Format placeholders are filled here, so Smart Format strings are never
            // applied, unlike Unity's entries marked as smart.
            try
            {
                return string.Format(Value, args);
            }
            catch (FormatException)
            {
                return Value;
            }
        }
    }

    // The strings of one table collection in one locale. Entries in the catalogue: {"m_Id": 1, "m_Key": "...", "m_Localized": "..."}.
    public class StringTable : ScriptableObject
    {
        [Serializable]
        internal class EntryData
        {
            public long m_Id;
            public string m_Key;
            public string m_Localized;
        }

        [SerializeField] private string m_TableCollectionName = "";
        [SerializeField] private LocaleIdentifier m_LocaleId;
        [SerializeField] private List<EntryData> m_TableData = new List<EntryData>();

        private Dictionary<string, StringTableEntry> _byKey;
        private Dictionary<long, StringTableEntry> _byId;
        internal bool _echoesKeys;

        public string TableCollectionName => m_TableCollectionName;

        public LocaleIdentifier LocaleIdentifier => m_LocaleId;

        internal static StringTable Echo(string collectionName, LocaleIdentifier locale)
        {
            var table = CreateInstance<StringTable>();
            table.m_TableCollectionName = collectionName;
            table.m_LocaleId = locale;
            table._echoesKeys = true;
            table.name = $"{collectionName}_{locale.Code}";
            return table;
        }

        private void Index()
        {
            if (_byKey != null)
                return;
            _byKey = new Dictionary<string, StringTableEntry>();
            _byId = new Dictionary<long, StringTableEntry>();
            foreach (EntryData data in m_TableData ?? new List<EntryData>())
            {
                var entry = new StringTableEntry(data.m_Key, data.m_Id, data.m_Localized);
                if (data.m_Key != null)
                    _byKey[data.m_Key] = entry;
                _byId[data.m_Id] = entry;
            }
        }

        public StringTableEntry this[string key]
        {
            get
            {
                Index();
                if (key != null && _byKey.TryGetValue(key, out StringTableEntry entry))
                    return entry;
                return _echoesKeys && key != null ? new StringTableEntry(key, 0, key) : null;
            }
        }

        public StringTableEntry this[long keyId]
        {
            get
            {
                Index();
                if (_byId.TryGetValue(keyId, out StringTableEntry entry))
                    return entry;
                return _echoesKeys ? new StringTableEntry(null, keyId, keyId.ToString()) : null;
            }
        }

        public StringTableEntry GetEntry(string key) => this[key];
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
    }

    internal sealed class CatalogueLocales : ILocalesProvider
    {
        private List<Locale> _locales;

        public List<Locale> Locales
        {
            get
            {
                if (_locales == null)
                {
                    var codes = new List<string>();
                    foreach (StringTable table in LocalizedStringDatabase.CatalogueTables())
                        if (!codes.Contains(table.LocaleIdentifier.Code))
                            codes.Add(table.LocaleIdentifier.Code);
                    if (codes.Count == 0)
                        codes.Add("en");
                    _locales = codes.Select(Locale.Create).ToList();
                }
                return _locales;
            }
        }
    }

    // The locale of the system's language, or null where no table is written in it.
    public class SystemLocaleSelector
    {
        public Locale GetStartupLocale(ILocalesProvider availableLocales)
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            foreach (CultureInfo c in new[] { culture, culture.Parent })
                foreach (Locale locale in availableLocales.Locales)
                    if (string.Equals(locale.Identifier.Code, c.Name, StringComparison.OrdinalIgnoreCase))
                        return locale;
            return null;
        }
    }

    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string, string), StringTable> _echoTables = new Dictionary<(string, string), StringTable>();

        internal static IEnumerable<StringTable> CatalogueTables()
        {
            foreach (string address in AssetCatalog.AddressesOfType(typeof(StringTable)))
                if (AssetCatalog.Load(address, typeof(StringTable)) is StringTable table)
                    yield return table;
        }

        internal StringTable TableFor(string collectionName, Locale locale)
        {
            LocaleIdentifier id = locale != null ? locale.Identifier : new LocaleIdentifier("en");
            foreach (StringTable table in CatalogueTables())
                if (table.TableCollectionName == collectionName && table.LocaleIdentifier.Equals(id))
                    return table;
            if (!_echoTables.TryGetValue((collectionName, id.Code), out StringTable echo))
            {
                echo = StringTable.Echo(collectionName, id);
                _echoTables[(collectionName, id.Code)] = echo;
            }
            return echo;
        }

        // The table of the selected locale, given at the start of the next frame.
        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference tableReference, Locale locale = null)
        {
            Locale forLocale = locale ?? LocalizationSettings.SelectedLocale;
            return new AsyncOperationHandle<StringTable>(
                ResourceOperation.Start(() => TableFor(tableReference.TableCollectionName, forLocale)));
        }
    }

    public static class LocalizationSettings
    {
        private static readonly CatalogueLocales s_locales = new CatalogueLocales();
        private static Locale s_selected;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        public static ILocalesProvider AvailableLocales => s_locales;

        public static Locale SelectedLocale
        {
            get => s_selected ??= new SystemLocaleSelector().GetStartupLocale(s_locales) ?? s_locales.Locales[0];
            // Setting the locale only stores it, so no event is raised and no LocalizeStringEvent
            // refreshes; Unity's LocalizationSettings raises SelectedLocaleChanged instead, and
            // its string events then update themselves.
            set => s_selected = value;
        }
    }
}

namespace UnityEngine.Localization.Components
{
    // Gives its string to OnUpdateString whenever the reference changes or RefreshString is called.
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference = new LocalizedString();
        [SerializeField] private UnityEvent<string> m_UpdateString = new UnityEvent<string>();

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                m_StringReference = value;
                RefreshString();
            }
        }

        public UnityEvent<string> OnUpdateString => m_UpdateString;

        /// <summary>
        /// Nothing calls this when the component is enabled, whereas Unity's LocalizeStringEvent
        /// sends its string by itself on enable.
        /// </summary>
        public void RefreshString()
        {
            if (m_StringReference != null)
                m_UpdateString.Invoke(m_StringReference.GetLocalizedString());
        }
    }
}
