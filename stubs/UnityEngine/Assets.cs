// Part of the stand-in for the Unity engine: assets (textures, sprites, fonts, text, materials, shaders). They hold values.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        /// <summary>
        /// Always 0 in this stub; Unity reports the memory the loaded textures use.
        /// </summary>
        public static ulong currentTextureMemory => 0;
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public enum TextureFormat { RGBA32 = 4 }

    /// <summary>A texture of the given size; pixels set on it are accepted and not kept.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        public void SetPixels32(Color32[] colors) { }
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public void Release() { }
    }

    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));

        /// <summary>
        /// The pivot argument is ignored, so bounds stays centred on the origin; Unity offsets a
        /// sprite's bounds by its pivot, which matches this only for a centred pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        /// <summary>
        /// Gives a new shader for any name in this stub; Unity's Shader.Find returns null when no
        /// shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>A material: a shader and the property values set on it.</summary>
    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<int, object>(source.values);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture(Shader.PropertyToID("_MainTex")); set => SetTexture(Shader.PropertyToID("_MainTex"), value); }

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetTexture(int id, Texture value) => values[id] = value;
        public Texture GetTexture(int id) => values.TryGetValue(id, out var v) ? v as Texture : null;
    }
}
