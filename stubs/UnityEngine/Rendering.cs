// Stand-in for the game engine's rendering types (UnityEngine): Shader, Material, Renderer, MeshRenderer.
// Nothing is drawn; materials keep their shader and named properties so code can read back what it set.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            lock (found)
            {
                if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    public class Material : Object
    {
        [System.NonSerialized] readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; properties = new Dictionary<string, object>(source.properties); }

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public void SetColor(string name, Color value) { properties[name] = value; }

        T Get<T>(string name) { return properties.TryGetValue(name, out object v) && v is T t ? t : default(T); }

        internal override Object CloneSelf() { return new Material(this); }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        [System.NonSerialized] bool instanced; // `material`/`materials` were read: the renderer owns copies
        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }

        public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = (Material[])(value ?? new Material[0]).Clone(); instanced = false; } }

        public Material material { get { return materials.Length > 0 ? m_materials[0] : null; } set { sharedMaterial = value; } }

        public Material[] materials
        {
            get
            {
                if (!instanced) for (int i = 0; i < m_materials.Length; i++) if (m_materials[i]) m_materials[i] = Instantiate(m_materials[i]);
                instanced = true;
                return sharedMaterials;
            }
            set { sharedMaterials = value; }
        }
    }

    public class MeshRenderer : Renderer { }
}
