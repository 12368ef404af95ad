// Stand-in for Unity Localization's string database: LocalizationSettings.StringDatabase looks entries up
// in string tables read from a JSON data file that ships with the code ({ "Table": { "KEY": "text" } }),
// whose path the host sets; TableReference / TableEntryReference made from strings.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Tables
{
    public partial struct TableReference
    {
        public string TableCollectionName { get; private set; }

        public static implicit operator TableReference(string tableCollectionName) => new() { TableCollectionName = tableCollectionName };

        public override string ToString() => TableCollectionName;
    }

    public partial struct TableEntryReference
    {
        public string Key { get; private set; }

        public static implicit operator TableEntryReference(string key) => new() { Key = key };

        public override string ToString() => Key;
    }
}

namespace UnityEngine.Localization.Settings
{
    public static partial class LocalizationSettings
    {
        private static string s_stringTablesPath;

        /// <summary>The string-table data file; set by the host. Tables are (re)read on the next lookup.</summary>
        public static string StringTablesPath
        {
            get => s_stringTablesPath;
            set
            {
                s_stringTablesPath = value;
                StringDatabase.Unload();
            }
        }

        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }

    public partial class LocalizedStringDatabase
    {
        private Dictionary<string, Dictionary<string, string>> _tables;

        internal void Unload() => _tables = null;

        /// <summary>A done handle holding the entry's text, or Unity's "No translation found" text for a missing entry.</summary>
        public AsyncOperationHandle<string> GetLocalizedStringAsync(TableReference tableReference, TableEntryReference tableEntryReference)
        {
            var tables = _tables ??= Load();
            var text = tables.TryGetValue(tableReference.TableCollectionName ?? string.Empty, out var table)
                       && table.TryGetValue(tableEntryReference.Key ?? string.Empty, out var entry)
                ? entry
                : $"No translation found for '{tableEntryReference.Key}' in {tableReference.TableCollectionName}";

            var state = new HandleState { debugName = "LocalizedStringDatabase.GetLocalizedStringAsync" };
            state.Succeed(text);
            return new AsyncOperationHandle<string>(state);
        }

        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            var path = LocalizationSettings.StringTablesPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError($"Localization: string tables not found at '{path}'.");
                return new Dictionary<string, Dictionary<string, string>>();
            }

            return JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path))
                   ?? new Dictionary<string, Dictionary<string, string>>();
        }
    }
}
