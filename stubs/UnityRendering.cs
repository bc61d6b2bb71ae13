// Stand-in for Unity's rendering, physics and UI components (not Unity's): renderers, meshes,
// materials and textures hold what is set on them and draw nothing; Physics.RaycastAll tests rays
// against every enabled BoxCollider in the scene.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        bool instanced;
        /// <summary>The renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!instanced && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); instanced = true; }
                return sharedMaterial;
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public int lightmapIndex, realtimeLightmapIndex;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        // Nothing is drawn, so no bounds are kept.
        public void RecalculateBounds() { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader, where Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public readonly Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader) { name = source.name; color = source.color; mainTexture = source.mainTexture; }
        /// <summary>
        /// Unity checks the shader's real properties instead of these fixed names.
        /// </summary>
        public bool HasProperty(string property) => property == "_MainTex" || property == "_BaseMap" && shader.name.StartsWith("Universal");
        /// <summary>
        /// The property name is ignored, where Unity sets the named property.
        /// </summary>
        public void SetTexture(string property, Texture texture) => mainTexture = texture;
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { }
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false) { name = "white" };
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public static class ImageConversion
    {
        /// <summary>
        /// Only the PNG signature is checked and nothing is decoded, where Unity also decodes JPG
        /// data and resizes the texture.
        /// </summary>
        static readonly byte[] png = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>Accepts PNG data, the only image format the plug-in ships.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => data != null && data.Take(8).SequenceEqual(png);
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public enum QueryTriggerInteraction { Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point, normal;
        public float distance;
    }

    public static class Physics
    {
        /// <summary>
        /// layerMask is ignored and only BoxColliders are tested, where Unity filters by layer and
        /// tests every collider type.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 ray = direction.normalized;
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // The ray is taken into the box's own space, where the box is axis-aligned; the ray
                // parameter stays the world distance.
                Vector3 o = box.transform.ToLocal(origin, true) - box.center, d = box.transform.ToLocal(ray, false), half = box.size * 0.5f;
                float near = 0, far = maxDistance; int face = -1;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (System.Math.Abs(d[i]) < 1e-9f) { if (System.Math.Abs(o[i]) > half[i]) far = -1; continue; }
                    float a = (-half[i] - o[i]) / d[i], b = (half[i] - o[i]) / d[i];
                    if (System.Math.Min(a, b) > near) { near = System.Math.Min(a, b); face = i; }
                    far = System.Math.Min(far, System.Math.Max(a, b));
                }
                // A ray starting inside a box does not hit it, as in Unity.
                if (face < 0 || near > far) continue;
                Vector3 normal = Vector3.zero;
                normal[face] = d[face] > 0 ? -1 : 1;
                hits.Add(new RaycastHit { collider = box, point = origin + ray * near, normal = box.transform.NormalToWorld(normal).normalized, distance = near });
            }
            return hits.ToArray();
        }
    }

    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.UI
{
    public sealed class RawImage : Behaviour
    {
        public Texture texture;
        public bool raycastTarget = true;
    }
}
