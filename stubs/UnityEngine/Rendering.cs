// Stand-in of Unity's meshes, renderers, materials, shaders, textures and lights: they keep what
// is set and draw nothing. Not Unity.
using System.Collections.Generic;

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine {
    public enum MeshTopology { Triangles }

    public sealed class Mesh : Object {
        Vector3[] points = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        Bounds box;
        public Bounds bounds => box;
        public bool isReadable { get; private set; } = true;
        public Vector3[] vertices {
            // Returns the stored array itself, even after UploadMeshData(true), whereas Unity
            // returns a copy and refuses a non-readable mesh; an empty array given to the setter
            // throws here.
            get => points;
            set {
                points = value; box = new Bounds(value[0], Vector3.zero);
                foreach (var v in value) box.Encapsulate(v);
            }
        }
        public int vertexCount => points.Length;
        public int subMeshCount => 1;
        public MeshTopology GetTopology(int subMesh) => MeshTopology.Triangles;
        public uint GetIndexCount(int subMesh) => (uint)triangles.Length;
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component {
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public MaterialPropertyBlock propertyBlock;
        public void SetPropertyBlock(MaterialPropertyBlock block) => propertyBlock = block;
        /// <summary>The mesh's bounds in world space.</summary>
        public Bounds bounds {
            get {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.Scale(mesh.bounds.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))));
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object {
        public bool isSupported => true;
        /// <summary>Answers only for the built-in shaders that the game has (Engine.Shaders).</summary>
        public static Shader Find(string name) => Engine.Shaders.Contains(name) ? new Shader { name = name } : null;
    }

    public sealed class Material : Object {
        public readonly Shader shader;
        public Texture2D mainTexture;
        public int renderQueue = 3000;
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Always true here, unlike Unity, where the answer depends on the shader.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetColor(string property, Color color) => colors[property] = color;
    }

    public sealed class MaterialPropertyBlock {
        public readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color color) => colors[property] = color;
    }

    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Object {
        readonly int width;
        public readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply() { }
    }

    public enum LightType { Point }
    public enum LightRenderMode { ForcePixel }
    public enum LightShadows { None }

    public sealed class Light : Behaviour {
        public LightType type;
        public Color color;
        public float range, intensity;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public int cullingMask;
    }
}
