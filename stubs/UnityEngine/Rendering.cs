// Stand-in for the engine's assets and rendering components (UnityEngine, UnityEngine.Rendering): they hold values only, nothing is drawn. Only what the plug-in uses.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public int width
        {
            get { return m_width; }
        }

        public int height
        {
            get { return m_height; }
        }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D s_white;

        public Texture2D(int width, int height)
        {
            m_width = width;
            m_height = height;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_white)
                {
                    s_white = new Texture2D(4, 4);
                    s_white.name = "UnityWhite";
                }
                return s_white;
            }
        }
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth and format arguments are ignored in this stub and only the size is kept,
        /// unlike Unity, which builds the texture with that depth buffer and pixel format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_width = width;
            m_height = height;
        }

        /// <summary>
        /// Nothing is allocated in this stub and the result is always true, and Release below does
        /// nothing, unlike Unity, which creates and frees the texture's GPU memory.
        /// </summary>
        public bool Create()
        {
            return true;
        }

        public void Release()
        {
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D m_texture;
        Rect m_textureRect;

        // The game's icons are made this way.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot argument is ignored in this stub, unlike Unity, which stores it on the
            // sprite.
            Sprite sprite = new Sprite();
            sprite.m_texture = texture;
            sprite.m_textureRect = rect;
            return sprite;
        }

        public Texture2D texture
        {
            get { return m_texture; }
        }

        public Rect textureRect
        {
            get { return m_textureRect; }
        }
    }

    public sealed class Font : Object
    {
    }

    public sealed class Mesh : Object
    {
        // An empty mesh: nothing here loads mesh data.
        public int blendShapeCount { get; internal set; }
        public int vertexCount { get; internal set; }
    }

    public class Material : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
    }

    // ---- components ----

    public enum CameraClearFlags
    {
        SolidColor = 2
    }

    public class Camera : Behaviour
    {
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public float aspect { get; set; } = 16f / 9f;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public RenderTexture targetTexture { get; set; }

        // Perspective projection of the camera's view onto its screen (pixels, origin bottom-left; z is the depth).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float w = targetTexture != null ? targetTexture.width : Screen.width;
            float h = targetTexture != null ? targetTexture.height : Screen.height;
            if (local.z == 0f) return new Vector3(w / 2f, h / 2f, 0f);
            float f = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float ndcX = local.x * f / (aspect * local.z);
            float ndcY = local.y * f / local.z;
            return new Vector3((ndcX + 1f) * 0.5f * w, (ndcY + 1f) * 0.5f * h, local.z);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    // Looked up by name: GetComponent("CanvasRenderer") then its GetColor().
    public sealed class CanvasRenderer : Component
    {
        Color m_color = Color.white;

        /// <summary>
        /// Always white in this stub, with no way to set it, unlike Unity, where this returns the
        /// colour last set on the renderer.
        /// </summary>
        public Color GetColor()
        {
            return m_color;
        }
    }

    public enum LightShadows
    {
        None = 0
    }

    public enum LightType
    {
        Point = 2
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightType type { get; set; } = LightType.Point;
    }

    public enum MotionVectorGenerationMode
    {
        Camera = 0
    }

    public class Renderer : Component
    {
        bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Bounds bounds
        {
            // A box of zero size at the object's position in this stub, unlike Unity, which gives
            // the world-space box around the rendered mesh.
            get
            {
                Transform t = transform;
                return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
            }
        }
        public bool forceRenderingOff { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Transform probeAnchor { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public uint renderingLayerMask { get; set; } = 1u;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum SkinQuality
    {
        Auto = 0
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> m_blendShapeWeights = new Dictionary<int, float>();

        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public bool updateWhenOffscreen { get; set; }

        public float GetBlendShapeWeight(int index)
        {
            float w;
            return m_blendShapeWeights.TryGetValue(index, out w) ? w : 0f;
        }

        /// <summary>
        /// Any index is stored in this stub, unlike Unity, which reports an error for an index
        /// outside the mesh's blend shapes.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            m_blendShapeWeights[index] = value;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component
    {
    }

    public class Collider : Component
    {
    }

    public sealed class Rigidbody : Component
    {
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public enum AnimatorUpdateMode
    {
        Normal = 0
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public static int StringToHash(string name)
        {
            // The engine hashes parameter names to ints; any stable hash serves.
            unchecked
            {
                int h = 23;
                foreach (char c in name ?? "") h = h * 31 + c;
                return h;
            }
        }

        public float GetFloat(int id)
        {
            float v;
            return m_floats.TryGetValue(id, out v) ? v : 0f;
        }

        public void SetFloat(int id, float value)
        {
            m_floats[id] = value;
        }

        public int GetInteger(int id)
        {
            int v;
            return m_ints.TryGetValue(id, out v) ? v : 0;
        }

        public void SetInteger(int id, int value)
        {
            m_ints[id] = value;
        }

        // Evaluates the animation by deltaTime: no animation runs here.
        public void Update(float deltaTime)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum LightProbeUsage
    {
        Off = 0
    }

    public enum ReflectionProbeUsage
    {
        Off = 0
    }

    public enum ShadowCastingMode
    {
        Off = 0
    }
}
