// Stand-in for Unity's rendering assets and renderers (Shader, Material, MaterialPropertyBlock, Texture, Texture2D,
// Sprite, Mesh, MeshFilter, Renderer, SpriteRenderer, MeshRenderer): they keep the values set on them, nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }
    }

    // Shader properties by id, shared by Material and MaterialPropertyBlock (a list, so that Instantiate copies it).
    internal sealed class ShaderProperties
    {
        readonly List<KeyValuePair<int, object>> values = new List<KeyValuePair<int, object>>();

        internal void Set(int id, object value)
        {
            int i = values.FindIndex(p => p.Key == id);
            if (i < 0) values.Add(new KeyValuePair<int, object>(id, value));
            else values[i] = new KeyValuePair<int, object>(id, value);
        }

        internal T Get<T>(int id)
        {
            int i = values.FindIndex(p => p.Key == id);
            // A value stored as another type reads as its default, so a Vector4 set with SetVector
            // reads back through GetColor as clear black, while Unity keeps colors and vectors as
            // the same four floats.
            return i >= 0 && values[i].Value is T t ? t : default;
        }

        internal bool Has(int id) => values.Exists(p => p.Key == id);
        internal void Clear() => values.Clear();

        internal void CopyTo(ShaderProperties other)
        {
            other.values.Clear();
            other.values.AddRange(values);
        }
    }

    public class Material : Object
    {
        internal readonly ShaderProperties properties = new ShaderProperties();
        static readonly int mainTexId = Shader.PropertyToID("_MainTex");

        public Material(Material source)
        {
            name = source.name;
            source.properties.CopyTo(properties);
        }

        internal Material() { }

        public Texture mainTexture { get => GetTexture(mainTexId); set => SetTexture(mainTexId, value); }

        public bool HasProperty(string name) => properties.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => properties.Has(id);
        public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
        public float GetFloat(string name) => properties.Get<float>(Shader.PropertyToID(name));
        public float GetFloat(int id) => properties.Get<float>(id);
        public Color GetColor(int id) => properties.Get<Color>(id);
        public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => properties.Set(id, value);
        public Texture GetTexture(int id) => properties.Get<Texture>(id);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly ShaderProperties properties = new ShaderProperties();

        internal void CopyTo(MaterialPropertyBlock other) => properties.CopyTo(other.properties);

        public void Clear() => properties.Clear();
        public void SetFloat(string name, float value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => properties.Set(id, value);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(int id, Color value) => properties.Set(id, value);
        public Color GetColor(int id) => properties.Get<Color>(id);
        public void SetVector(string name, Vector4 value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => properties.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => properties.Set(id, value);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        internal int w = 2;

        public virtual int width { get => w; set => w = value; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D black, white;

        /// <summary>
        /// Only the width is kept; the height, format and mip chain are ignored, whereas Unity
        /// allocates a texture of that size and format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { w = width; }

        internal Texture2D() { }

        public static Texture2D blackTexture => black ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" };
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };

        // The screen is not drawn: the pixels read stay blank.
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        internal Rect spriteRect = new Rect(0, 0, 2, 2);
        internal Texture2D spriteTexture;
        internal float spritePixelsPerUnit = 100f;

        internal Sprite() { }

        public Rect rect => spriteRect;
        public Rect textureRect => spriteRect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Texture2D texture => spriteTexture ??= new Texture2D((int)spriteRect.width, (int)spriteRect.height, TextureFormat.RGBA32, false) { name = name };
        public float pixelsPerUnit => spritePixelsPerUnit;
    }

    public sealed class Mesh : Object
    {
        /// <summary>
        /// The getter hands back the stored array itself, so changing its elements changes the
        /// mesh, whereas Unity returns a copy on each read and stores a copy on each set.
        /// </summary>
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];

        public void Clear()
        {
            vertices = new Vector3[0];
            triangles = new int[0];
            uv = new Vector2[0];
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingOrder { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => block.CopyTo(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => (properties ?? new MaterialPropertyBlock()).CopyTo(block);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }

    public sealed class MeshRenderer : Renderer { }
}
