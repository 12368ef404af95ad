// Stand-in for UnityEngine.PlayerPrefs: int/float/string values kept in memory and written to
// PlayerPrefs.json under Application.persistentDataPath on Save (and when the application quits);
// Engine.Reset reloads them from there.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public partial class PlayerPrefsException : System.Exception { public PlayerPrefsException(string error) : base(error) { } }

    public partial class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }
        private static Store s_store = new Store();
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        internal static void Reload()
        {
            s_store = File.Exists(FilePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) ?? new Store() : new Store();
        }

        private static void Forget(string key) { s_store.ints.Remove(key); s_store.floats.Remove(key); s_store.strings.Remove(key); }

        public static void SetInt(string key, int value) { Forget(key); s_store.ints[key] = value; }
        public static void SetString(string key, string value) { Forget(key); s_store.strings[key] = value ?? ""; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => s_store.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => s_store.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => s_store.strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static bool HasKey(string key) => s_store.ints.ContainsKey(key) || s_store.floats.ContainsKey(key) || s_store.strings.ContainsKey(key);
        public static void DeleteKey(string key) => Forget(key);
        /// <summary>
        /// Writes the whole store as indented JSON to a file under persistentDataPath; Unity keeps
        /// PlayerPrefs in a platform store instead, such as the registry on Windows.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonConvert.SerializeObject(s_store, Formatting.Indented));
    }
}
