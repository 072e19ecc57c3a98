// Stand-in for the game engine's rendering types (UnityEngine): Shader, Material, Renderer, MeshRenderer.
// Nothing is drawn; materials keep their named textures so code can read back what it set.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name gives a shader, which is created on first request; Unity's Shader.Find returns
        /// null for a name it does not know.
        /// </summary>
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
        [System.NonSerialized] readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { name = shader ? shader.name : ""; }
        public Material(Material source) { name = source.name; textures = new Dictionary<string, Texture>(source.textures); }

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture t) ? t : null; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }

        internal override Object CloneSelf() { return new Material(this); }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];

        public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = (Material[])(value ?? new Material[0]).Clone(); } }
    }

    public class MeshRenderer : Renderer { }
}
