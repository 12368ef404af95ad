// Stand-in for UnityEngine.Resources and TextAsset: Load<T>(path) finds an object the host registered
// under that path (Engine.RegisterResource; a registered GameObject also answers for its components),
// else, for TextAsset, a file "<path>.*" under the project's data folder the host names
// (Engine.ResourcesFolder). UnloadUnusedAssets completes on the next frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        private readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(string name, byte[] bytes) { this.name = name; _bytes = bytes; }
        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
        public override string ToString() => text;
    }

    public partial class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static partial class Resources
    {
        internal static readonly Dictionary<string, Object> s_registered = new Dictionary<string, Object>();
        internal static string s_folder;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            if (s_registered.TryGetValue(path, out var o) && Object.IsAlive(o))
            {
                if (systemTypeInstance.IsInstanceOfType(o)) return o;
                if (o is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance)) return go.GetComponent(systemTypeInstance);
                return null;
            }
            if ((systemTypeInstance == typeof(TextAsset) || systemTypeInstance == typeof(Object)) && s_folder != null)
            {
                var dir = Path.Combine(s_folder, Path.GetDirectoryName(path) ?? "");
                var file = Path.GetFileName(path);
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir))
                        if (Path.GetFileNameWithoutExtension(f) == file) return new TextAsset(file, File.ReadAllBytes(f));
            }
            return null;
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { asset = Load(path, type) };
            Lifecycle.Context?.Post(_ => r.MarkDone(), null);
            return r;
        }
        public static AsyncOperation UnloadUnusedAssets()
        {
            // Frees nothing, unlike Unity, which unloads assets nothing references.
            var op = new AsyncOperation();
            Lifecycle.Context?.Post(_ => op.MarkDone(), null);
            return op;
        }
    }
}
