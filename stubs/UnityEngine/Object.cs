// Stand-in for the Unity engine: objects, game objects, components and the transform hierarchy.
// Plain but real: lookups, active state, destruction and the hierarchy behave as the plug-in expects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName;
        public virtual string name { get { return objectName; } set { objectName = value; } }

        // A destroyed object compares equal to null, as in Unity.
        static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }
        public override bool Equals(object o) { return o is Object ? this == (Object)o : o == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }
        /// <summary>
        /// This prints the short type name, as "Cube (GameObject)", while Unity prints the full
        /// name, as "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        // Destroy waits for the end of the frame, as in Unity; DestroyImmediate does not.
        internal static readonly List<Object> pending = new List<Object>();
        public static void Destroy(Object o) { if (!Dead(o) && !pending.Contains(o)) pending.Add(o); }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.Kill(); }
        internal static void FlushDestroyed()
        {
            Object[] now = pending.ToArray();
            pending.Clear();
            foreach (Object o in now) if (!Dead(o)) o.Kill();
        }
        internal virtual void Kill() { destroyed = true; }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o is Component ? ((Component)o).gameObject : null);
            if (g != null) g.transform.root.gameObject.persistent = true;
        }

        /// <summary>
        /// For a component, this stub gives a shallow clone that still points at the original's
        /// gameObject and is not in any component list. Unity instead copies the whole game object
        /// and returns the matching component on the copy.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object { return (T)original.Copy(null); }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Copy hands the clone to EngineLoop.Awaken before the position and rotation below are
            // set. In Unity the clone already has the given position and rotation when its Awake
            // runs.
            GameObject copy = (GameObject)original.Copy(null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
        protected internal virtual Object Copy(Dictionary<Object, Object> map) { Object o = (Object)MemberwiseClone(); o.destroyed = false; return o; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        internal bool persistent;
        public int layer;
        /// <summary>
        /// This stub accepts any string, whereas Unity throws when a tag that is not defined is
        /// assigned.
        /// </summary>
        public string tag = "Untagged";
        // Every root game object, so that GameObject.Find and the engine loop can walk the scene.
        internal static readonly List<GameObject> roots = new List<GameObject>();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            roots.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) EngineLoop.Awaken(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            c.Added();
            if (activeInHierarchy) EngineLoop.Awaken(c);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(c => (c as Object)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(c => type.IsInstanceOfType(c) && c); }
        public T[] GetComponents<T>() { return components.OfType<T>().Where(c => (c as Object)).ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            found.AddRange(g.GetComponents<T>());
            foreach (Transform child in g.transform) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject root in roots.ToArray())
            {
                if (!root || !root.activeInHierarchy) continue;
                Transform t = FindActive(root.transform, name);
                if (t != null) return t.gameObject;
            }
            return null;
        }
        static Transform FindActive(Transform t, string name)
        {
            if (!t.gameObject.activeSelf) return null;
            if (t.name == name) return t;
            foreach (Transform c in t) { Transform f = FindActive(c, name); if (f != null) return f; }
            return null;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            Transform t = transform;
            foreach (Transform child in t.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components.Skip(1).ToArray()) c.Kill();
            if (t.parent != null) t.parent.children.Remove(t);
            roots.Remove(this);
            t.destroyed = destroyed = true;
        }

        // A deep copy of the hierarchy, with component fields that point inside it remapped.
        protected internal override Object Copy(Dictionary<Object, Object> map)
        {
            bool top = map == null;
            if (top) map = new Dictionary<Object, Object>();
            // Every copy, the top one included, keeps the original name, whereas Unity's
            // Instantiate appends "(Clone)" to the top object's name.
            GameObject copy = new GameObject(name) { layer = layer, tag = tag, active = active };
            map[this] = copy;
            map[transform] = copy.transform;
            Transform t = transform;
            copy.transform.localPosition = t.localPosition;
            copy.transform.localRotation = t.localRotation;
            copy.transform.localScale = t.localScale;
            foreach (Component c in components.Skip(1))
            {
                if (!c) continue;
                Component cc = (Component)c.Copy(map);
                cc.gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            // Registered as AddComponent registers them (colliders for raycasts, bodies and joints for physics).
            foreach (Component cc in copy.components.Skip(1).ToArray()) cc.Added();
            foreach (Transform child in t.children)
            {
                GameObject cg = (GameObject)child.gameObject.Copy(map);
                cg.transform.SetParent(copy.transform, false);
            }
            if (top)
            {
                foreach (Component c in copy.GetComponentsInChildren<Component>(true)) c.Remap(map);
                EngineLoop.Awaken(copy);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        /// <summary>
        /// This is read-only here, whereas Unity's Component.tag can also be set.
        /// </summary>
        public string tag { get { return gameObject.tag; } }
        internal virtual void Added() { }
        internal override void Kill()
        {
            destroyed = true;
            if (gameObject != null) gameObject.components.Remove(this);
        }
        // Fields of a copied component that point into the copied hierarchy point at the copies.
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    Object target = f.GetValue(this) as Object;
                    Object copy;
                    if (!ReferenceEquals(target, null) && map.TryGetValue(target, out copy)) f.SetValue(this, copy);
                }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so setting it runs no OnEnable or OnDisable, as Unity's enabled
        /// property does on an active object.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new List<Coroutine>();
        // Runs the routine up to its first yield now, then from the engine loop.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            coroutines.Add(c);
            EngineLoop.Resume(c, this);
            return c;
        }
        protected internal override Object Copy(Dictionary<Object, Object> map)
        {
            MonoBehaviour m = (MonoBehaviour)base.Copy(map);
            m.coroutines = new List<Coroutine>();
            m.awoken = m.started = false;
            return m;
        }
        internal override void Kill()
        {
            if (!destroyed && awoken) EngineLoop.Call(this, "OnDestroy");
            base.Kill();
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal float until;
        internal bool atFixedStep, done;
        internal Coroutine(IEnumerator routine) { this.routine = routine; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            else GameObject.roots.Remove(gameObject);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            else GameObject.roots.Add(gameObject);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == p) return true;
            return false;
        }
        // A path of child names separated by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string step in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == step);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 lossyScale
        {
            get { return parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale); }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value.x, value.y, value.z); } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTransform != null) p = parentTransform.InverseTransformPoint(p);
            Vector3 q = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
    }
}
