// Stand-in for Unity's rendering (UnityEngine.CoreModule): shaders with named properties, materials, meshes,
// renderers, textures and cameras. Nothing is drawn: Camera.Render records in its target texture what each
// renderer under it would draw.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal readonly HashSet<int> Properties;

        /// <summary>Stand-in constructor: a shader with the given property names.</summary>
        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            Properties = new HashSet<int>(propertyNames.Select(PropertyToID));
        }

        public static int PropertyToID(string property)
        {
            if (!Ids.TryGetValue(property, out int id)) Ids[property] = id = Ids.Count + 1;
            return id;
        }

    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        public bool HasProperty(int id) => shader != null && shader.Properties.Contains(id);
        public bool HasProperty(string property) => HasProperty(Shader.PropertyToID(property));

        public void SetFloat(int id, float value)
        {
            if (HasProperty(id)) _floats[id] = value;
        }


        public void SetTexture(int id, Texture value)
        {
            if (HasProperty(id)) _textures[id] = value;
        }


        /// <summary>What a surface with this material shows: its textures' names.</summary>
        internal string Describe() => string.Join(", ", _textures.Values.Where(t => t != null).Select(t => t.name));
    }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;

        public Mesh mesh
        {
            get => sharedMesh;
            set => sharedMesh = value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        [System.NonSerialized] private Material _instance;

        /// <summary>The renderer's own copy of its material, made on first use as Unity does.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial != null && sharedMaterial != _instance)
                    sharedMaterial = _instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits;
        public RenderTextureDescriptor(int width, int height, int depthBufferBits = 0)
        {
            this.width = width;
            this.height = height;
            this.depthBufferBits = depthBufferBits;
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>Stand-in member: what the last Camera.Render drew, per renderer.</summary>
        public readonly Dictionary<Renderer, string> Drawn = new Dictionary<Renderer, string>();
        public RenderTextureDescriptor descriptor;

        public RenderTexture(RenderTextureDescriptor descriptor)
        {
            this.descriptor = descriptor;
            width = descriptor.width;
            height = descriptor.height;
        }

        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, depth)) { }
        /// <summary>
        /// This always returns true and allocates nothing; Unity creates the texture's hardware
        /// resource here.
        /// </summary>
        public bool Create() => true;
        /// <summary>
        /// This only clears Drawn; Unity frees the texture's hardware resources.
        /// </summary>
        public void Release() => Drawn.Clear();
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;

        /// <summary>Records each enabled renderer under this camera: its mesh and the textures of its material.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            targetTexture.Drawn.Clear();
            // Only renderers below the camera are recorded here, whereas Unity draws every
            // renderer in the scene that the camera's culling mask and view include.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (!renderer.enabled || mesh == null) continue;
                string look = renderer.sharedMaterial != null ? renderer.sharedMaterial.Describe() : "";
                targetTexture.Drawn[renderer] = look.Length > 0 ? mesh.name + " (" + look + ")" : mesh.name;
            }
        }
    }
}
