// Stand-in for the Unity engine's rendering, sound-free and plain: meshes hold real data (vertices, normals,
// UVs, tangents, triangles, bounds); renderers, materials, shaders, textures, lights, cameras, animations and
// particle systems are data holders that nothing draws.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CullMode { Off, Front, Back }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Vector4[] tangents = new Vector4[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        public Bounds bounds;
        public bool isReadable = true;

        /// <summary>
        /// The setter here only grows the count. Setting a smaller count keeps every existing
        /// submesh, whereas Unity's setter drops the submeshes past the new count.
        /// </summary>
        public int subMeshCount { get { return submeshes.Count; } set { while (submeshes.Count < value) submeshes.Add(new int[0]); } }
        public int[] triangles { get { return submeshes.SelectMany(s => s).ToArray(); } set { submeshes = new List<int[]> { value }; RecalculateBounds(); } }
        public int[] GetTriangles(int submesh) { return (int[])submeshes[submesh].Clone(); }
        public uint GetIndexCount(int submesh) { return (uint)submeshes[submesh].Length; }
        /// <summary>
        /// Here any submesh index is accepted by growing subMeshCount, and bounds are never
        /// recalculated. Unity's SetTriangles logs an error for a submesh index at or past
        /// subMeshCount, and by default recalculates bounds.
        /// </summary>
        public void SetTriangles(List<int> indices, int submesh) { subMeshCount = submesh + 1; submeshes[submesh] = indices.ToArray(); }
        public void SetVertices(List<Vector3> list) { vertices = list.ToArray(); }
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(vertices); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }
        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        protected internal override Object Copy(Dictionary<Object, Object> map)
        {
            Mesh m = (Mesh)base.Copy(map);
            m.vertices = (Vector3[])vertices.Clone(); m.normals = (Vector3[])normals.Clone();
            m.uv = (Vector2[])uv.Clone(); m.tangents = (Vector4[])tangents.Clone();
            m.submeshes = submeshes.Select(s => (int[])s.Clone()).ToList();
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        // As in Unity, the first read of mesh gives this filter its own copy.
        bool own;
        public Mesh mesh
        {
            get { if (!own && sharedMesh != null) { sharedMesh = Instantiate(sharedMesh); own = true; } return sharedMesh; }
            set { sharedMesh = value; own = true; }
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader carrying that name, so a missing shader is never noticed
        /// here. Unity's Shader.Find returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
    }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public class Texture2D : Texture
    {
        public readonly int width, height;
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        /// <summary>
        /// format and mipChain are ignored here; Unity builds the texture in the given format and
        /// with or without mipmaps as asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public int renderQueue;
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) : this(source.shader) { foreach (var p in source.properties) properties[p.Key] = p.Value; mainTexture = source.mainTexture; }
        // Every shader in the stand-in has the properties that have been set on it, and a colour.
        public bool HasProperty(string property) { return property == "_Color" || properties.ContainsKey(property); }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Color GetColor(string property) { object c; return properties.TryGetValue(property, out c) ? (Color)c : Color.white; }
        public void SetColor(string property, Color c) { properties[property] = c; }
        public void SetInt(string property, int value) { properties[property] = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true, forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public ReflectionProbeUsage reflectionProbeUsage;
        public Transform probeAnchor;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; }
            set { sharedMaterials = new[] { value }; }
        }
        // As in Unity, reading material gives this renderer its own copy of the shared one.
        bool own;
        public Material material
        {
            get { if (!own && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); own = true; } return sharedMaterial; }
            set { sharedMaterial = value; own = true; }
        }
    }
    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        public int numCornerVertices, numCapVertices;
        public Color startColor, endColor;
        Vector3[] positions = new Vector3[0];
        public int positionCount { get { return positions.Length; } set { Array.Resize(ref positions, value); } }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
        public Vector3 GetPosition(int index) { return positions[index]; }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public int cullingMask = -1;
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public static event Action<Camera> onPreCull, onPostRender;
        internal static void Reset() { onPreCull = onPostRender = null; }
        // A ray from the camera through a screen point, with a plain 60 degree field of view.
        public Ray ScreenPointToRay(Vector3 p)
        {
            float f = Screen.height / 2f / Mathf.Tan(30f * Mathf.Deg2Rad);
            Vector3 d = new Vector3(p.x - Screen.width / 2f, p.y - Screen.height / 2f, f);
            return new Ray(transform.position, transform.TransformDirection(d));
        }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }
    public class AnimationState
    {
        public string name;
        public WrapMode wrapMode;
        public float speed = 1f, normalizedTime;
    }
    // Clips are named states; Play records what was played.
    public class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
        public readonly List<string> played = new List<string>();
        public AnimationState this[string clip] { get { AnimationState s; return clip != null && states.TryGetValue(clip, out s) ? s : null; } }
        public void AddClip(string clip) { states[clip] = new AnimationState { name = clip }; }
        public bool Play(string clip) { played.Add(clip); return states.ContainsKey(clip); }
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    // Its modules are settings holders; Play records that the burst was played.
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }
        public struct MinMaxGradient
        {
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
        }
        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }
        public class MainModule
        {
            public bool playOnAwake = true, loop = true;
            public float duration = 5f, gravityModifier;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation;
            public Color startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles = 1000;
        }
        public class EmissionModule
        {
            public MinMaxCurve rateOverTime;
            public Burst[] bursts = new Burst[0];
            public void SetBursts(Burst[] bursts) { this.bursts = bursts; }
        }
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType;
            public float angle, radius;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit; public float dampen; }
        public class ForceOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }

        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public readonly ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public readonly LimitVelocityOverLifetimeModule limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
        public readonly ForceOverLifetimeModule forceOverLifetime = new ForceOverLifetimeModule();
        public bool isPlaying { get; private set; }
        // A particle system always comes with its renderer, as in Unity.
        internal override void Added() { if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>(); }
        public void Play() { isPlaying = true; }
    }
}
