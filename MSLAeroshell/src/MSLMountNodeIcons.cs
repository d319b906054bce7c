using System.Collections.Generic;
using UnityEngine;
using KSP;

namespace MSLAeroshell
{
    // In the editor, the node icons of stages that carry component mounts are hidden
    // once their node is taken, and a faint overlay of each free mount node icon shows
    // through other parts. A part dropped on a mount node it does not belong to is
    // moved to the plain stage node next to it.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class MSLMountNodeIcons : MonoBehaviour
    {
        /// <summary>
        /// One record per node icon. scale is the icon's last unshrunk scale, used to restore it.
        /// </summary>
        class Rec
        {
            public Part part;
            public AttachNode node;
            public Renderer icon;
            public Renderer overlay;
            // Kept apart from the overlay, which may be gone with its icon before the record is.
            public Material material;
            public Vector3 scale;
            public bool shrunk;
        }

        readonly Dictionary<GameObject, Rec> recs = new Dictionary<GameObject, Rec>();
        readonly List<GameObject> dead = new List<GameObject>();
        readonly List<Vector3> taken = new List<Vector3>();

        /// <summary>
        /// The overlay alpha is the icon alpha times this: an icon alpha of 1 gives 0.45.
        /// </summary>
        const float HiddenAlpha = 0.45f;

        // per part name, the mount node ids of a stage (null for the components
        // themselves), and per stage/node, the parts that mount there
        static Dictionary<string, HashSet<string>> nodes;
        /// <summary>
        /// owners is keyed "stage/nodeId" and is filled by Collect together with nodes.
        /// </summary>
        static Dictionary<string, HashSet<string>> owners;

        const float NodeShare = 0.03f;

        // a mount node is redirected to another node only when that node is within
        // this of it, at the stage's scale
        const float StackRedirect = 0.05f;

        Shader shader;

        void Start()
        {
            // Without the shader, taken icons are still hidden but no overlays are made.
            shader = Shader.Find("Hidden/Internal-Colored");

            if (shader == null) Debug.LogWarning("[MSL] node icons: Hidden/Internal-Colored not found, no overlays");

            // The table is static, so it is kept across editor visits and collected only once.
            if (nodes == null) nodes = Collect();

            GameEvents.onEditorPartEvent.Add(PartEvent);
        }

        void PartEvent(ConstructionEventType type, Part p)
        {
            // Only attach events are checked.
            if (type != ConstructionEventType.PartAttached || p == null) return;

            if (KeepOffMount(p))
                Debug.Log("[MSL] " + p.partInfo.name + " moved off a component mount node to the stage node next to it");
        }

        // a part attached to a mount node it does not belong to moves to the free
        // stage node next to it; both ends of the attachment are checked
        public static bool KeepOffMount(Part c)
        {
            Part p = c != null ? c.parent : null;

            if (p == null || p.partInfo == null || c.partInfo == null) return false;

            // the node table is collected once, on first use
            if (nodes == null) nodes = Collect();

            // First the parent is treated as the stage holding the child, then the child as the
            // stage holding its parent. The first redirect that succeeds ends the check.
            if (Redirect(p, c, c, 1f)) return true;

            if (Redirect(c, p, c, -1f)) return true;

            return false;
        }

        // a nearly straight-on free node elsewhere on the stage, close to the mount
        // node, takes the part instead
        static bool Redirect(Part stage, Part other, Part moved, float sign)
        {
            HashSet<string> needed;
            // A null entry marks a component or rig, not a stage, so nothing is redirected.
            if (!nodes.TryGetValue(stage.partInfo.name, out needed) || needed == null) return false;

            HashSet<string> owned;
            AttachNode node = stage.FindAttachNodeByPart(other);

            if (node == null || !needed.Contains(node.id))
                return false;

            // a part that mounts on this node stays there
            if (owners.TryGetValue(stage.partInfo.name + "/" + node.id, out owned) && owned.Contains(other.partInfo.name))
                return false;

            AttachNode target = null;
            float bestDist = StackRedirect * stage.rescaleFactor;

            foreach (AttachNode n in stage.attachNodes)
            {
                // The target must be a free plain node, not a mount node.
                if (n == node || needed.Contains(n.id) || n.attachedPart != null)
                    continue;

                // A dot product of at least 0.99 means the two nodes point within about 8 degrees
                // of each other.
                if (Vector3.Dot(n.orientation.normalized, node.orientation.normalized) < 0.99f)
                    continue;

                float dist = (n.position - node.position).magnitude;

                if (dist < bestDist)
                {
                    target = n;
                    bestDist = dist;
                }
            }

            if (target == null) return false;

            // The old link is cleared before the new one is set, so the part is held by one node
            // only.
            node.attachedPart = null;
            node.attachedPartId = 0;
            target.attachedPart = other;
            target.attachedPartId = other.flightID;

            // the moved part shifts by the offset between the two nodes
            Vector3 spacing = stage.transform.TransformPoint(node.position) - stage.transform.TransformPoint(target.position);
            // With the parent as stage (sign 1), the child moves by target minus node. With the
            // child as stage (sign -1), the child moves by node minus target, so its new node
            // lands where the old one was.
            moved.transform.position += spacing * -sign;
            // The stored attach position is refreshed to match the new place.
            moved.attPos0 = moved.parent.transform.InverseTransformPoint(moved.transform.position);
            return true;
        }

        // reads the loaded part configs: components and rigs get a null entry, each
        // stage named by a component mount gets the ids of its mount nodes
        static Dictionary<string, HashSet<string>> Collect()
        {
            Dictionary<string, HashSet<string>> r = new Dictionary<string, HashSet<string>>();
            owners = new Dictionary<string, HashSet<string>>();

            if (PartLoader.LoadedPartsList == null) return r;

            foreach (AvailablePart p in PartLoader.LoadedPartsList)
            {
                if (p == null || p.partConfig == null) continue;

                foreach (ConfigNode m in p.partConfig.GetNodes("MODULE"))
                {
                    string module = m.GetValue("name");

                    if (module == "ModuleCuriosityComponent" || module == "ModuleCuriosityRig")
                    {
                        // Components and rigs get a null entry, so Fix tracks their icons but they
                        // are never treated as stages.
                        r[p.name] = null;
                        continue;
                    }

                    if (module != "ModuleMSLComponentMount") continue;

                    r[p.name] = null;

                    string stage = (m.GetValue("parentPart") ?? "").Replace('_', '.');

                    if (stage == "") continue;

                    HashSet<string> s;
                    // A stage that is itself a component keeps its null entry and gets no mount
                    // ids.
                    if (!r.TryGetValue(stage, out s)) r[stage] = s = new HashSet<string>();
                    if (s == null) continue;

                    string[] pairs = (m.GetValue("mounts") ?? "").Split(',');

                    for (int i = 0; i < pairs.Length; i++)
                    {
                        // Only the id before ':' is used here; the rotation is read by the mount
                        // module.
                        string id = pairs[i].Split(':')[0].Trim();

                        if (id == "") continue;

                        s.Add(id);

                        HashSet<string> o;
                        if (!owners.TryGetValue(stage + "/" + id, out o)) owners[stage + "/" + id] = o = new HashSet<string>();
                        o.Add(p.name);
                    }
                }
            }

            return r;
        }

        void LateUpdate()
        {
            EditorLogic e = EditorLogic.fetch;
            if (e == null) return;

            if (e.ship != null)
            {
                foreach (Part p in e.ship.parts) Fix(p);
            }

            // the part being dragged, and its children, are not in the ship's list
            if (EditorLogic.SelectedPart != null) FixTree(EditorLogic.SelectedPart);

            Sync();
        }

        void FixTree(Part p)
        {
            Fix(p);
            foreach (Part c in p.children) FixTree(c);
        }

        // every node icon of a listed part is tracked; the mount node icons, and all
        // icons of a component, also get a faint see-through overlay
        void Fix(Part p)
        {
            HashSet<string> needed;

            if (p == null || p.partInfo == null || !nodes.TryGetValue(p.partInfo.name, out needed)) return;

            foreach (AttachNode n in p.attachNodes)
            {
                // Fix runs every frame; the key check makes sure each icon gets one record only.
                if (n.icon == null || recs.ContainsKey(n.icon)) continue;

                Renderer r = n.icon.GetComponent<Renderer>();

                Rec rec = new Rec { part = p, node = n, icon = r, scale = n.icon.transform.localScale };
                recs[n.icon] = rec;

                MeshFilter filter = n.icon.GetComponent<MeshFilter>();

                // Stages get overlays only on their mount nodes. Components (null entry) get
                // overlays on every node.
                if (shader == null || (needed != null && !needed.Contains(n.id))) continue;
                if (r == null || filter == null || filter.sharedMesh == null) continue;

                // a child of the icon keeps the icon's place and orientation exactly
                GameObject go = new GameObject("MSL_NodeIconHidden");
                go.layer = n.icon.layer;
                // Parenting without keeping world position puts the overlay exactly on the icon.
                go.transform.SetParent(n.icon.transform, false);

                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = filter.sharedMesh;

                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                // alpha blend, no depth write, drawn only where something is in front
                Material m = new Material(shader);
                m.SetInt("_SrcBlend", (int) UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int) UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_Cull", (int) UnityEngine.Rendering.CullMode.Back);
                m.SetInt("_ZWrite", 0);
                // A Greater depth test draws the overlay only where something nearer is already
                // drawn, so it shows only through covering parts.
                m.SetInt("_ZTest", (int) UnityEngine.Rendering.CompareFunction.Greater);
                m.renderQueue = 3100;   // after the opaque and the stock icon transparents
                mr.sharedMaterial = m;

                rec.overlay = mr;
                rec.material = m;
            }
        }

        static Vector3 World(Part p, AttachNode n)
        {
            return p.transform.TransformPoint(n.position);
        }

        void Taken(Part p)
        {
            taken.Clear();
            foreach (AttachNode n in p.attachNodes)
                if (n.attachedPart != null) taken.Add(World(p, n));

            if (p.srfAttachNode != null && p.srfAttachNode.attachedPart != null) taken.Add(World(p, p.srfAttachNode));

            // taken holds the world points of this part's linked nodes, plus the neighbours' nodes
            // that hold this part.
            foreach (Part c in p.children) Other(c, p);

            if (p.parent != null) Other(p.parent, p);
        }

        // the nodes of a neighbouring part that hold the given part
        void Other(Part q, Part p)
        {
            if (q == null) return;

            foreach (AttachNode n in q.attachNodes)
                if (n.attachedPart == p) taken.Add(World(q, n));

            if (q.srfAttachNode != null && q.srfAttachNode.attachedPart == p) taken.Add(World(q, q.srfAttachNode));
        }

        bool Occupied(Rec r)
        {
            if (r.node.attachedPart != null) return true;

            Vector3 w = World(r.part, r.node);
            // 3 cm, squared to compare with sqrMagnitude.
            float eps = NodeShare * NodeShare;

            foreach (Vector3 t in taken)
            {
                float d = (t - w).sqrMagnitude;
                if (d < eps && Nearest(r, t, Mathf.Sqrt(d))) return true;
            }

            return false;
        }

        // a taken point belongs to this node only if no other node of the part is
        // closer to it
        static bool Nearest(Rec r, Vector3 t, float dist)
        {
            foreach (AttachNode n in r.part.attachNodes)
            {
                if (n == r.node) continue;
                // A 1 mm margin lets near-ties keep the point for this node.
                if ((t - World(r.part, n)).magnitude < dist - 0.001f) return false;
            }
            return true;
        }

        void Sync()
        {
            // Taken is rebuilt whenever a record's part differs from the one before it.
            Part last = null;

            foreach (KeyValuePair<GameObject, Rec> kv in recs)
            {
                Rec r = kv.Value;

                // Records whose icon or part is destroyed are removed after the loop, since the
                // dictionary cannot change while it is enumerated.
                if (kv.Key == null || r.part == null)
                {
                    dead.Add(kv.Key);
                    continue;
                }

                if (r.part != last)
                {
                    Taken(r.part);
                    last = r.part;
                }

                Transform t = kv.Key.transform;

                bool full = Occupied(r);

                if (full && !r.shrunk)
                {
                    // The scale is saved before shrinking to zero. While the node is free, it is
                    // re-read every frame so later scale changes are kept.
                    r.scale = t.localScale;
                    t.localScale = Vector3.zero;
                    r.shrunk = true;
                }
                else if (!full && r.shrunk)
                {
                    t.localScale = r.scale;
                    r.shrunk = false;
                }
                else if (!full)
                {
                    r.scale = t.localScale;
                }

                Renderer icon = r.icon, o = r.overlay;

                if (o == null) continue;

                o.enabled = icon != null && icon.enabled && !full;

                Material mat = icon != null ? icon.sharedMaterial : null;
                Color c = mat != null && mat.HasProperty("_Color") ? mat.color
                    : mat != null && mat.HasProperty("_TintColor") ? mat.GetColor("_TintColor") : Color.green;
                c.a *= HiddenAlpha;
                o.sharedMaterial.color = c;
            }

            foreach (GameObject g in dead)
            {
                Rec r;
                if (recs.TryGetValue(g, out r) && r.material != null)
                {
                    // Each overlay owns its own material, so the material is destroyed together
                    // with it, also when the overlay went with its icon.
                    Destroy(r.material);
                    if (r.overlay != null) Destroy(r.overlay.gameObject);
                }
                recs.Remove(g);
            }
            dead.Clear();
        }

        void OnDestroy()
        {
            GameEvents.onEditorPartEvent.Remove(PartEvent);

            foreach (KeyValuePair<GameObject, Rec> kv in recs)
            {
                // Shrunk icons get their scale back when the add-on goes away.
                if (kv.Key != null && kv.Value.shrunk) kv.Key.transform.localScale = kv.Value.scale;
                if (kv.Value.material != null)
                {
                    Destroy(kv.Value.material);
                    if (kv.Value.overlay != null) Destroy(kv.Value.overlay.gameObject);
                }
            }
            recs.Clear();
        }
    }
}
