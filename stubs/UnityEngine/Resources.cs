// Part of the stand-in for the Unity engine: Resources (from the Resources folder beside the running assembly) and JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly string[] textExtensions = { ".txt", ".json", ".bytes" };
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>The asset at <paramref name="path"/> (no extension) as a <typeparamref name="T"/>, or null.</summary>
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return Array.Empty<T>();
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(Root, f))
                .Select(f => Path.Combine(Path.GetDirectoryName(f), Path.GetFileNameWithoutExtension(f)).Replace('\\', '/'))
                .Distinct()
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Load(f, typeof(T)) as T)
                .Where(a => a != null)
                .ToArray();
        }

        static Object Load(string path, Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue((path, type), out var hit) && hit) return hit;
                var asset = Read(path, type);
                if (asset != null)
                {
                    asset.name = Path.GetFileName(path);
                    cache[(path, type)] = asset;
                }
                return asset;
            }
        }

        static Object Read(string path, Type type)
        {
            string basePath = Path.Combine(Root, path);
            string File(params string[] exts) => exts.Select(e => basePath + e).FirstOrDefault(System.IO.File.Exists);
            string f;
            if (type.IsAssignableFrom(typeof(TextAsset)) && (f = File(textExtensions)) != null)
                return new TextAsset(System.IO.File.ReadAllText(f));
            if (type.IsAssignableFrom(typeof(Texture2D)) && (f = File(".png")) != null)
                return Png(f);
            if (type.IsAssignableFrom(typeof(Sprite)) && (f = File(".png")) != null)
            {
                var tex = Png(f);
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            if (type == typeof(Shader) && File(".shader") != null)
                return Shader.Find(path);
            // An .asset or .uss file yields a fresh instance with default field values, because
            // the file's content is never read; Unity loads the values saved in the asset.
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && File(".asset", ".uss") != null)
                return ScriptableObject.CreateInstance(type);
            return null;
        }

        /// <summary>A blank texture the size the PNG's header gives.</summary>
        static Texture2D Png(string file)
        {
            var b = System.IO.File.ReadAllBytes(file);
            int W(int at) => b.Length >= at + 4 ? (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3] : 1;
            return new Texture2D(W(16), W(20));
        }

        internal static void Reset()
        {
            lock (cache) cache.Clear();
        }
    }

    /// <summary>JSON on public fields by their exact names, as Unity's JsonUtility.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = Options(false), pretty = Options(true);

        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = indented,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    ti =>
                    {
                        if (ti.Kind != JsonTypeInfoKind.Object) return;
                        for (int i = ti.Properties.Count - 1; i >= 0; i--)
                        {
                            // Dropping every property leaves only public fields; unlike Unity's
                            // JsonUtility, private fields marked SerializeField are neither
                            // written nor read, and nested classes need no Serializable attribute.
                            if (ti.Properties[i].AttributeProvider is PropertyInfo) ti.Properties.RemoveAt(i);
                        }
                    },
                },
            },
        };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : options);
    }
}
