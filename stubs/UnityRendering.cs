// Stand-in for the engine's rendering and UI types (UnityEngine, UnityEngine.Rendering,
// UnityEngine.UI), not the real engine: meshes, renderers, LOD groups, shaders, materials,
// textures, sprites, rigidbodies and UI images are kept as data only; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];

        public bool isReadable { get; set; } = true;
        public int subMeshCount { get; set; } = 1;

        // Arrays are handed out and taken in as copies.
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }

        public Bounds bounds { get; private set; }

        private void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // World bounds: the mesh bounds at the transform's world scale and position.
        public Bounds bounds => sharedMesh == null
            ? new Bounds(transform.position, Vector3.zero)
            : new Bounds(transform.position + Vector3.Scale(sharedMesh.bounds.center, transform.lossyScale),
                Vector3.Scale(sharedMesh.bounds.size, transform.lossyScale));
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];

        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
                s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        // Every shader name is known to this stand-in.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();

        public Material(Shader shader) { }

        public Color color { get; set; }

        public void SetInt(string name, int value) => m_ints[name] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture2D : Object
    {
        private Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// filterMode starts at Point here, whereas a new Unity texture starts with bilinear
        /// filtering.
        /// </summary>
        public FilterMode filterMode { get; set; }

        public void SetPixels32(Color32[] pixels) => m_pixels = (Color32[])pixels.Clone();
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// position and linearVelocity are plain values here: setting position does not move the
        /// transform and nothing applies the velocity, unlike Unity's physics body.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 linearVelocity { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual }
    public enum BlendMode { Zero, One }
}
