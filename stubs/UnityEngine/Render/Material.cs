// Stand-in for UnityEngine (Unity engine): Material and Shader: property values kept in dictionaries, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            Shader s;
            // A name that is not found still gives a new Shader carrying that name. Unity's
            // Shader.Find returns null for it.
            if (!known.TryGetValue(name, out s)) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>(); // colors and vectors share one store, as in Unity
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader;
        internal Renderer owner; // the renderer that made this copy

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader;
            floats = new Dictionary<string, float>(source.floats);
            vectors = new Dictionary<string, Vector4>(source.vectors);
            textures = new Dictionary<string, Texture>(source.textures);
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { Texture t; textures.TryGetValue("_MainTex", out t); return t; } set { SetTexture("_MainTex", value); } }
        public void SetFloat(string n, float v) { floats[n] = v; }
        public float GetFloat(string n) { float v; floats.TryGetValue(n, out v); return v; }
        public void SetVector(string n, Vector4 v) { vectors[n] = v; }
        public Vector4 GetVector(string n) { Vector4 v; vectors.TryGetValue(n, out v); return v; }
        public void SetColor(string n, Color c) { vectors[n] = c; }
        public Color GetColor(string n) { Vector4 v = GetVector(n); return new Color(v.x, v.y, v.z, v.w); }
        public void SetTexture(string n, Texture t) { textures[n] = t; }
    }
}
