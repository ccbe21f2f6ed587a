// Stand-in for Unity (UnityEngine) rendering, lighting, audio and text types: they keep the values they are given and draw or play nothing.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's rendering, text, light and audio types as plain value holders. Renderers
    /// report world bounds built from mesh or sprite bounds. Materials keep properties in a
    /// dictionary, and a renderer gets its own copy of its first material on the first read of
    /// material. Texture2D keeps a bottom-up pixel array that ImageConversion fills from decoded
    /// image bytes. PlayClipAtPoint only raises an event.
    /// </summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    // Only the local bounds of a mesh; nothing else of the geometry is kept.
    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // Local bounds: the MeshFilter's mesh bounds, else a unit cube at the pivot.
        internal virtual Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) return filter.sharedMesh.bounds;
            return new Bounds(Vector3.zero, Vector3.one);
        }

        // World-space axis-aligned box around the local bounds, placed by the transform's full TRS.
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                return Geometry.WorldBounds(transform, local.center, local.size);
            }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // As in Unity, reading material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || shared.ownerRenderer == this) return shared;
                Material copy = new Material(shared);
                copy.ownerRenderer = this;
                sharedMaterial = copy;
                return copy;
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            // Unity hands out per-renderer copies of every material here, as material does for the
            // first one; this stub returns the shared ones unchanged.
            get { return sharedMaterials; }
            set { sharedMaterials = value; }
        }

        public void SetMaterials(List<Material> materials)
        {
            m_Materials = materials != null ? materials.ToArray() : new Material[0];
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class TrailRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        internal override Bounds LocalBounds()
        {
            return sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public class ParticleSystem : Component
    {
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        // Every name is known: the same Shader object is returned for the same name.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Unity returns null for a shader name it cannot find; here a new Shader is made and
            // cached instead.
            if (!found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader();
                shader.name = name;
                found[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private static readonly HashSet<string> commonProperties = new HashSet<string> { "_Color", "_MainTex", "_EmissionColor" };

        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int m_RenderQueue = -1;

        internal Renderer ownerRenderer;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> pair in source.properties) properties[pair.Key] = pair.Value;
            foreach (string keyword in source.keywords) keywords.Add(keyword);
            m_RenderQueue = source.m_RenderQueue;
        }

        public Shader shader { get; set; }

        // -1 (the shader's own queue) reads back as the geometry queue 2000.
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : 2000; }
            set { m_RenderQueue = value; }
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        // The usual colour, texture and emission properties, plus any property that was set.
        public bool HasProperty(string name)
        {
            return name != null && (commonProperties.Contains(name) || properties.ContainsKey(name));
        }

        public void SetColor(string name, Color value) { properties[name] = value; }
        public Color GetColor(string name) { return properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public void SetInt(string name, int value) { properties[name] = (float)value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Pixels are kept row by row from the bottom row up, as Unity addresses them.
    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        internal void Resize(int newWidth, int newHeight)
        {
            base.width = Math.Max(0, newWidth);
            base.height = Math.Max(0, newHeight);
            pixels = new Color[base.width * base.height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Unity clamps or repeats out-of-range coordinates according to the texture's wrap
            // mode; this stub drops the write.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public void Apply()
        {
            Apply(true, false);
        }

        /// <summary>
        /// Empty here: Unity uploads the pixels to the GPU and, with makeNoLongerReadable, frees
        /// the CPU copy; this stub keeps the pixels and uploads nothing.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        // Decodes PNG/JPG bytes into the texture (resized to the image); false when the bytes are not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null) return false;
            tex.Resize(image.Width, image.Height);
            for (int row = 0; row < image.Height; row++)
            {
                int y = image.Height - 1 - row;
                for (int x = 0; x < image.Width; x++)
                {
                    int i = (row * image.Width + x) * 4;
                    tex.SetPixel(x, y, new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]));
                }
            }
            tex.Apply(false, markNonReadable);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's bottom-left corner, as in Unity.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 centre = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(new Vector3(centre.x, centre.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        // pivot is normalised (0.5, 0.5 = centre), as Sprite.Create takes it.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            Sprite sprite = new Sprite();
            sprite.texture = texture;
            sprite.rect = rect;
            sprite.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            sprite.pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f;
            return sprite;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
    }

    public class Canvas : Behaviour
    {
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Only the name is kept; Unity's clip would report lengthSamples, channels and
            // frequency, which are ignored here.
            AudioClip clip = new AudioClip();
            clip.name = name;
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        // Stand-in only: raised by PlayClipAtPoint so a host or the game stand-in can report the sound.
        public static event Action<AudioClip, Vector3, float> ClipPlayedAtPoint;

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            ClipPlayedAtPoint?.Invoke(clip, position, volume);
        }
    }

    public class Font : Object
    {
        public int fontSize { get; private set; }
        public Material material { get; set; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            Font font = new Font();
            font.name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "";
            font.fontSize = size;
            font.material = new Material(Shader.Find("GUI/Text Shader"));
            return font;
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; } = TextAlignment.Left;
        public Color color { get; set; } = Color.white;
    }
}
