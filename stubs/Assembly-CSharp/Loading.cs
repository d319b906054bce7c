// Stand-in for the game's loading, plainly: the game database of cfg files under GameData (with blank
// placeholder models described in MODEL_PLACEHOLDER nodes, since no art exists), the loading steps, the part
// loader, the loaded assemblies, the localizer, and building a ship from the game's craft format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// GameDatabase.Load reads every cfg under a folder, in ordinal path order. Each MODEL_PLACEHOLDER
/// node becomes an inactive model, and each RESOURCE_DEFINITION node sets a density.
/// LoadingScreen.Run then starts PartLoader, which builds one inactive prefab per PART config from
/// those models, its node_ values, its resources and modules looked up by class name.
/// ShipConstruction joins craft PART nodes through their name_id strings, and Localizer rebuilds
/// its tag table whenever the database's version counter has moved since its last read.
/// </summary>
public class UrlDir
{
    public class UrlFile { public string url; }
}

public class GameDatabase
{
    public static GameDatabase Instance;
    public List<UrlDir.UrlFile> databaseModelFiles = new List<UrlDir.UrlFile>();
    readonly List<ConfigNode> configs = new List<ConfigNode>();
    readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
    internal static int version;
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    public ConfigNode[] GetConfigNodes(string typeName) { return configs.Where(n => n.name == typeName).ToArray(); }
    public GameObject GetModelPrefab(string url) { GameObject g; return url != null && models.TryGetValue(url, out g) ? g : null; }
    // A texture is there when its file is; its pixels are a blank placeholder.
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", url);
        return File.Exists(path + ".png") || File.Exists(path + ".dds") ? new Texture2D(1, 1) { name = url } : null;
    }

    // Every cfg file under the folder.
    public void Load(string gameData)
    {
        foreach (string file in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            Add(ConfigNode.Load(file));
    }

    // The top-level nodes of one file: configs, resource densities and placeholder models.
    public void Add(ConfigNode file)
    {
        foreach (ConfigNode n in file.nodes)
        {
            configs.Add(n);
            if (n.name == "RESOURCE_DEFINITION") PartResourceLibrary.densities[n.GetValue("name")] = double.Parse(n.GetValue("density") ?? "0", C);
            if (n.name != "MODEL_PLACEHOLDER") continue;
            string url = n.GetValue("url");
            GameObject root = new GameObject(url.Split('/').Last());
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            foreach (ConfigNode t in n.GetNodes("TRANSFORM")) Build(t, root.transform);
            models[url] = root;
            databaseModelFiles.Add(new UrlDir.UrlFile { url = url });
        }
        version++;
    }

    static float[] Numbers(string s) { return s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => float.Parse(x, C)).ToArray(); }
    static Vector3 V(float[] f, int i) { return new Vector3(f[i], f[i + 1], f[i + 2]); }

    // TRANSFORM { name, position, rotation, scale, layer, active, bounds = centre, size (a box mesh) or
    // vertices/triangles/uv/normals (a mesh), renderer, emissive, box/sphere/capsule/meshCollider, animation }
    static void Build(ConfigNode n, Transform parent)
    {
        GameObject g = new GameObject(n.GetValue("name"));
        Transform t = g.transform;
        t.SetParent(parent, false);
        if (n.HasValue("position")) t.localPosition = ConfigNode.ParseVector3(n.GetValue("position"));
        if (n.HasValue("rotation")) t.localRotation = ConfigNode.ParseQuaternion(n.GetValue("rotation"));
        if (n.HasValue("scale")) t.localScale = ConfigNode.ParseVector3(n.GetValue("scale"));
        if (n.HasValue("layer")) g.layer = int.Parse(n.GetValue("layer"), C);
        Mesh mesh = null;
        if (n.HasValue("bounds"))
        {
            float[] b = Numbers(n.GetValue("bounds"));
            Vector3 c = V(b, 0), h = V(b, 3) / 2f;
            mesh = new Mesh { name = g.name };
            mesh.vertices = Enumerable.Range(0, 8).Select(i => c + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)).ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        }
        if (n.HasValue("vertices"))
        {
            float[] v = Numbers(n.GetValue("vertices"));
            mesh = new Mesh { name = g.name };
            mesh.vertices = Enumerable.Range(0, v.Length / 3).Select(i => V(v, i * 3)).ToArray();
            mesh.triangles = Numbers(n.GetValue("triangles")).Select(x => (int)x).ToArray();
            if (n.HasValue("uv")) { float[] u = Numbers(n.GetValue("uv")); mesh.uv = Enumerable.Range(0, u.Length / 2).Select(i => new Vector2(u[i * 2], u[i * 2 + 1])).ToArray(); }
            if (n.HasValue("normals")) { float[] u = Numbers(n.GetValue("normals")); mesh.normals = Enumerable.Range(0, u.Length / 3).Select(i => V(u, i * 3)).ToArray(); }
        }
        if (mesh != null)
        {
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (n.GetValue("renderer") != "false")
            {
                Material m = new Material(Shader.Find("KSP/Diffuse"));
                if (n.HasValue("emissive")) { float[] e = Numbers(n.GetValue("emissive")); m.SetColor("_EmissiveColor", new Color(e[0], e[1], e[2], e[3])); }
                g.AddComponent<MeshRenderer>().sharedMaterial = m;
            }
        }
        if (n.HasValue("box")) { float[] b = Numbers(n.GetValue("box")); BoxCollider c = g.AddComponent<BoxCollider>(); c.center = V(b, 0); c.size = V(b, 3); }
        if (n.HasValue("sphere")) { float[] b = Numbers(n.GetValue("sphere")); SphereCollider c = g.AddComponent<SphereCollider>(); c.center = V(b, 0); c.radius = b[3]; }
        if (n.HasValue("capsule")) { float[] b = Numbers(n.GetValue("capsule")); CapsuleCollider c = g.AddComponent<CapsuleCollider>(); c.center = V(b, 0); c.radius = b[3]; c.height = b[4]; c.direction = (int)b[5]; }
        if (n.HasValue("meshCollider")) { MeshCollider c = g.AddComponent<MeshCollider>(); c.sharedMesh = mesh; c.convex = n.GetValue("meshCollider") == "convex"; }
        if (n.HasValue("animation")) { Animation a = g.AddComponent<Animation>(); foreach (string clip in n.GetValue("animation").Split(',')) a.AddClip(clip.Trim()); }
        foreach (ConfigNode c in n.GetNodes("TRANSFORM")) Build(c, t);
        if (n.GetValue("active") == "false") g.SetActive(false);
    }
}

public class LoadingSystem : MonoBehaviour
{
    public virtual bool IsReady() { return true; }
    public virtual float ProgressFraction() { return 1f; }
    public virtual string ProgressTitle() { return ""; }
    public virtual void StartLoad() { }
}

public class LoadingScreen : MonoBehaviour
{
    public static LoadingScreen Instance;
    public List<LoadingSystem> loaders = new List<LoadingSystem>();
    void Awake() { Instance = this; DontDestroyOnLoad(gameObject); loaders.Add(gameObject.AddComponent<PartLoader>()); }
    // Runs the loading steps in order; each finishes before the next starts.
    public void Run()
    {
        HighLogic.LoadedScene = GameScenes.LOADING;
        for (int i = 0; i < loaders.Count; i++)
        {
            loaders[i].StartLoad();
            while (!loaders[i].IsReady()) EngineLoop.Frame();
        }
    }
}

public class PartLoader : LoadingSystem
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string partName) { return LoadedPartsList.FirstOrDefault(p => p.name == partName); }

    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    static float Num(ConfigNode n, string key, float fallback) { return n.HasValue(key) ? float.Parse(n.GetValue(key), C) : fallback; }

    internal static Type ModuleType(string name)
    {
        return AssemblyLoader.loadedAssemblies.Select(a => a.assembly).Concat(new[] { typeof(Part).Assembly })
            .Select(a => a.GetTypes().FirstOrDefault(t => t.Name == name && typeof(PartModule).IsAssignableFrom(t))).FirstOrDefault(t => t != null);
    }

    // Each PART config becomes an available part with its prefab: model, attach nodes, resources and modules.
    public override void StartLoad()
    {
        foreach (ConfigNode cfg in GameDatabase.Instance.GetConfigNodes("PART"))
        {
            AvailablePart info = new AvailablePart { name = cfg.GetValue("name").Replace('_', '.'), title = cfg.GetValue("title") ?? cfg.GetValue("name"), cost = Num(cfg, "cost", 0f), partConfig = cfg };
            GameObject g = new GameObject(info.name);
            g.SetActive(false);
            DontDestroyOnLoad(g);
            Part p = g.AddComponent<Part>();
            p.partInfo = info;
            info.partPrefab = p;
            p.rescaleFactor = Num(cfg, "rescaleFactor", 1.25f);
            p.prefabMass = Num(cfg, "mass", 0f);
            if (cfg.HasValue("CoMOffset")) p.CoMOffset = ConfigNode.ParseVector3(cfg.GetValue("CoMOffset"));
            if (cfg.GetValue("PhysicsSignificance") == "1") { p.PhysicsSignificance = 1; p.physicalSignificance = Part.PhysicalSignificance.NONE; }
            Transform model = new GameObject("model").transform;
            model.SetParent(g.transform, false);
            foreach (ConfigNode m in cfg.GetNodes("MODEL"))
            {
                GameObject prefab = GameDatabase.Instance.GetModelPrefab(m.GetValue("model"));
                if (prefab == null) { Debug.LogWarning("PartLoader: no model " + m.GetValue("model") + " for " + info.name); continue; }
                GameObject copy = UnityEngine.Object.Instantiate(prefab);
                copy.transform.SetParent(model, false);
                copy.SetActive(true);
                if (m.HasValue("position")) copy.transform.localPosition = ConfigNode.ParseVector3(m.GetValue("position"));
                if (m.HasValue("rotation")) copy.transform.localRotation = ConfigNode.ParseQuaternion(m.GetValue("rotation"));
                if (m.HasValue("scale")) copy.transform.localScale = ConfigNode.ParseVector3(m.GetValue("scale"));
            }
            model.localScale = Vector3.one * p.rescaleFactor;
            foreach (ConfigNode.Value v in cfg.values)
            {
                if (!v.name.StartsWith("node_")) continue;
                float[] f = v.value.Split(',').Select(x => float.Parse(x, C)).ToArray();
                AttachNode n = new AttachNode { owner = p, position = new Vector3(f[0], f[1], f[2]) * p.rescaleFactor, orientation = new Vector3(f[3], f[4], f[5]), size = f.Length > 6 ? (int)f[6] : 1 };
                if (v.name == "node_attach") { n.id = "srfAttach"; p.srfAttachNode = n; }
                else { n.id = v.name.Substring("node_stack_".Length); p.attachNodes.Add(n); }
            }
            foreach (ConfigNode r in cfg.GetNodes("RESOURCE"))
                p.Resources.Add(new PartResource { resourceName = r.GetValue("name"), amount = double.Parse(r.GetValue("amount"), C), maxAmount = double.Parse(r.GetValue("maxAmount"), C), part = p });
            foreach (ConfigNode m in cfg.GetNodes("MODULE"))
            {
                Type type = ModuleType(m.GetValue("name"));
                if (type == null) { Debug.LogWarning("PartLoader: no module " + m.GetValue("name") + " for " + info.name); continue; }
                ((PartModule)g.AddComponent(type)).Load(m);
            }
            p.UpdateMass();
            foreach (PartModule m in p.Modules)
            {
                string text = m.GetInfo();
                if (!string.IsNullOrEmpty(text)) info.moduleInfos.Add(new AvailablePart.ModuleInfo { moduleName = m.GetModuleDisplayName(), moduleDisplayName = m.GetModuleDisplayName(), info = text });
            }
            // The icon is a copy of the model without its colliders.
            info.iconPrefab = UnityEngine.Object.Instantiate(model.gameObject);
            foreach (Collider c in info.iconPrefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            info.iconPrefab.SetActive(true);
            DontDestroyOnLoad(info.iconPrefab);
            LoadedPartsList.Add(info);
        }
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name, path, url;
        public LoadedAssembly(Assembly assembly) { this.assembly = assembly; name = assembly.GetName().Name; path = assembly.Location; url = name; }
    }
    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

// Builds ships in the game's craft format and starts their modules.
public static class ShipConstruction
{
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    // PART nodes with part = name_id, pos, rot, attPos, attPos0, attRot, attRot0, link = name_id (a child),
    // attN = nodeId,name_id[_x|y|z] and srfN = srfAttach,name_id (what its nodes hold), sym, MODULE and RESOURCE.
    public static ShipConstruct LoadShip(ConfigNode craft)
    {
        ShipConstruct ship = new ShipConstruct { shipName = craft.GetValue("ship") ?? "" };
        Dictionary<string, Part> byId = new Dictionary<string, Part>();
        foreach (ConfigNode n in craft.GetNodes("PART"))
        {
            string id = n.GetValue("part");
            AvailablePart info = PartLoader.getPartInfoByName(id.Substring(0, id.LastIndexOf('_') < 0 ? id.Length : id.LastIndexOf('_')));
            Part p = Part.Create(info);
            if (n.HasValue("pos")) p.transform.position = ConfigNode.ParseVector3(n.GetValue("pos"));
            if (n.HasValue("rot")) p.transform.rotation = ConfigNode.ParseQuaternion(n.GetValue("rot"));
            if (n.HasValue("attPos")) p.attPos = ConfigNode.ParseVector3(n.GetValue("attPos"));
            if (n.HasValue("attPos0")) p.attPos0 = ConfigNode.ParseVector3(n.GetValue("attPos0"));
            if (n.HasValue("attRot")) p.attRotation = ConfigNode.ParseQuaternion(n.GetValue("attRot"));
            if (n.HasValue("attRot0")) p.attRotation0 = ConfigNode.ParseQuaternion(n.GetValue("attRot0"));
            List<PartModule> modules = p.Modules;
            foreach (ConfigNode m in n.GetNodes("MODULE"))
            {
                PartModule module = modules.FirstOrDefault(x => x.moduleName == m.GetValue("name"));
                if (module != null) { module.Load(m); modules.Remove(module); }
            }
            foreach (ConfigNode r in n.GetNodes("RESOURCE"))
            {
                PartResource res = p.Resources.Get(r.GetValue("name"));
                if (res != null && r.HasValue("amount")) res.amount = double.Parse(r.GetValue("amount"), C);
            }
            byId[id] = p;
            ship.parts.Add(p);
        }
        foreach (ConfigNode n in craft.GetNodes("PART"))
        {
            Part p = byId[n.GetValue("part")];
            foreach (string child in n.GetValues("link")) { Part c = byId[child]; c.parent = p; p.children.Add(c); }
            foreach (string a in n.GetValues("attN").Concat(n.GetValues("srfN")))
            {
                string[] s = a.Split(',');
                AttachNode node = p.FindAttachNode(s[0].Trim());
                Part other;
                // The game may write the node's offset after the id: name_id_x|y|z.
                string held = s[1].Trim();
                if (held.Contains("|")) held = held.Substring(0, held.LastIndexOf('_', held.IndexOf('|')));
                if (node != null && byId.TryGetValue(held, out other)) { node.attachedPart = other; node.attachedPartId = other.flightID; }
            }
            foreach (string sym in n.GetValues("sym")) p.symmetryCounterparts.Add(byId[sym]);
        }
        return ship;
    }

    // OnStart, then OnStartFinished, on every module of the part and the parts below it; in the editor the
    // attach nodes get their icons.
    public static void Start(Part root, PartModule.StartState state)
    {
        List<Part> parts = root.Subtree().ToList();
        if (HighLogic.LoadedSceneIsEditor) foreach (Part p in parts) NodeIcons(p);
        foreach (Part p in parts) foreach (PartModule m in p.Modules) m.OnStart(state);
        foreach (Part p in parts) foreach (PartModule m in p.Modules) m.OnStartFinished(state);
    }

    static void NodeIcons(Part p)
    {
        foreach (AttachNode n in p.attachNodes.Where(n => n.icon == null))
        {
            n.icon = new GameObject("node_" + n.id);
            n.icon.transform.SetParent(p.transform, false);
            n.icon.transform.localPosition = n.position;
            n.icon.transform.localScale = Vector3.one * 0.2f;
            Mesh m = new Mesh { name = "nodeIcon", vertices = new[] { Vector3.zero, Vector3.up, Vector3.right } };
            m.triangles = new[] { 0, 1, 2 };
            n.icon.AddComponent<MeshFilter>().sharedMesh = m;
            n.icon.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Alpha/Unlit Transparent")) { color = new Color(0f, 1f, 0f, 1f) };
        }
    }
}

namespace KSP.Localization
{
    // Tags from every Localization { <language> { #TAG = text } } node in the game database.
    public static class Localizer
    {
        public static string CurrentLanguage = "en-us";
        static Dictionary<string, string> tags = new Dictionary<string, string>();
        static int version = -1;
        static Dictionary<string, string> Tags
        {
            get
            {
                GameDatabase db = GameDatabase.Instance;
                if (db == null || GameDatabase.version == version) return tags;
                version = GameDatabase.version;
                tags = new Dictionary<string, string>();
                foreach (ConfigNode n in db.GetConfigNodes("Localization"))
                {
                    ConfigNode lang = n.GetNode(CurrentLanguage);
                    if (lang != null) foreach (ConfigNode.Value v in lang.values) tags[v.name] = v.value.Replace("\\n", "\n");
                }
                return tags;
            }
        }
        public static bool TryGetStringByTag(string tag, out string value) { return Tags.TryGetValue(tag ?? "", out value); }
        // The tag's text with <<1>>, <<2>> ... filled in; an unknown tag comes back as itself.
        public static string Format(string template, params object[] list)
        {
            string text;
            if (!TryGetStringByTag(template, out text)) text = template;
            for (int i = 0; list != null && i < list.Length; i++) text = text.Replace("<<" + (i + 1) + ">>", Convert.ToString(list[i], CultureInfo.InvariantCulture));
            return text;
        }
    }
}
