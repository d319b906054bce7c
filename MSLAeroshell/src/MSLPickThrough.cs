/*
 * Each editor frame, the mouse ray, or TestRay when set, is cast against component parts and the
 * nearest component hit is kept. The colliders of that component's parent part that contain the
 * hit point, or that the ray crosses shortly before it, are collected. If no other collider lies
 * in front on the ray, those colliders stay switched off until a later frame no longer finds them,
 * and all come back on when the addon is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MSLAeroshell
{
    // A component that sits inside a stage's shell is covered by the shell's
    // colliders in the editor. When the mouse ray meets such a component, the
    // shell colliders that enclose it are switched off so it can be picked.

    internal static class MSLPickThrough
    {
        /// <summary>
        /// The distance in world units before the component hit within which a shell collider's ray
        /// hit still counts as enclosing. With a component hit at 5.0, a shell hit at 4.5 counts
        /// and one at 4.0 does not.
        /// </summary>
        internal const float Reach = 0.9f;

        internal static bool Component(Part p)
        {
            // A root part never qualifies, whatever its name or modules.
            return p != null && p.parent != null && p.partInfo != null && p.partInfo.name.StartsWith("MSL.")
                && (p.PhysicsSignificance == 1 || p.FindModuleImplementing<ModuleMSLComponentMount>() != null);
        }

        static bool InMask(Collider c, int mask)
        {
            return (mask & (1 << c.gameObject.layer)) != 0;
        }

        static bool Owns(Part p, Collider c, int mask)
        {
            // The collider must be on and must belong to p itself, so a collider under p's
            // transform whose nearest Part is a child part is left out.
            return c.enabled && InMask(c, mask) && c.GetComponentInParent<Part>() == p;
        }

        // only convex mesh colliders and primitives can tell whether a point lies
        // inside them
        static bool Convex(Collider c)
        {
            MeshCollider m = c as MeshCollider;
            return m != null ? m.convex : c is BoxCollider || c is SphereCollider || c is CapsuleCollider;
        }

        internal static Part Find(IEnumerable<Part> parts, Ray ray, int mask, QueryTriggerInteraction triggers,
            ICollection<Collider> switchedOff, List<Collider> enclosing, out string why)
        {
            enclosing.Clear();

            Part hit = null;
            // Each hit shortens the cap, so a later collider replaces the hit only when nearer,
            // and the nearest component over all candidates wins.
            float dist = 1000f;
            Vector3 point = Vector3.zero;
            RaycastHit rh;

            int candidates = 0;

            foreach (Part p in parts)
            {
                if (!Component(p)) continue;
                candidates++;

                foreach (Collider c in p.GetComponentsInChildren<Collider>())
                {
                    if (!Owns(p, c, mask) || !c.Raycast(ray, out rh, dist)) continue;
                    hit = p;
                    dist = rh.distance;
                    point = rh.point;
                }
            }

            why = "no component on ray (" + candidates + " components, ray " + ray.origin.ToString("F2") + ")";
            if (hit == null) return null;

            // Inactive objects are included, and a disabled collider is still tested when this
            // class switched it off. It is turned on for the queries and restored afterwards, so a
            // shell opened on an earlier frame keeps counting as enclosing.
            foreach (Collider c in hit.parent.GetComponentsInChildren<Collider>(true))
            {
                bool off = switchedOff != null && switchedOff.Contains(c);
                if (!c.enabled && !off) continue;
                if (!InMask(c, mask) || c.GetComponentInParent<Part>() != hit.parent) continue;

                bool wasOn = c.enabled;
                c.enabled = true;

                // a shell collider the hit point lies in, or one the ray meets just
                // before the hit, encloses the component
                if (Convex(c) && (c.ClosestPoint(point) - point).sqrMagnitude < 1e-8f)
                    enclosing.Add(c);
                else if (c.Raycast(ray, out rh, dist) && rh.distance > dist - Reach)
                    enclosing.Add(c);

                c.enabled = wasOn;
            }

            why = "hit " + hit.partInfo.name + " at " + dist.ToString("F2") + ", no parent shell";
            if (enclosing.Count == 0) return null;

            // Any collider of another part on the ray before the hit cancels the pick, and so does
            // a collider of the parent that does not enclose the component. Colliders already
            // switched off are not met by this cast.
            foreach (RaycastHit front in Physics.RaycastAll(ray, dist, mask, triggers))
            {
                Part p = front.collider.GetComponentInParent<Part>();
                if (p == null || p == hit || enclosing.Contains(front.collider)) continue;

                why = "hit " + hit.partInfo.name + ", in front " + front.collider.name + "@" + p.partInfo.name + " at " + front.distance.ToString("F2");
                enclosing.Clear();
                return null;
            }

            why = "hit " + hit.partInfo.name + ", through " + enclosing.Count;
            return hit;
        }
    }

    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class MSLEditorPickThrough : MonoBehaviour
    {
        readonly HashSet<Collider> off = new HashSet<Collider>();
        readonly List<Collider> want = new List<Collider>();
        readonly List<Collider> enclosing = new List<Collider>();

        // a ray set here is used instead of the mouse ray; Why tells what the last
        // pick found
        public static Ray? TestRay;
        public static string Why = "";

        void Update()
        {
            want.Clear();
            Find();

            // The copy lets entries be removed from off while it is walked; a destroyed collider
            // is only dropped from the set.
            List<Collider> stale = new List<Collider>(off);
            foreach (Collider c in stale)
            {
                if (!want.Contains(c))
                {
                    if (c != null) c.enabled = true;
                    off.Remove(c);
                }
            }

            foreach (Collider c in want)
            {
                if (!off.Add(c)) continue;
                c.enabled = false;
            }
        }

        void Find()
        {
            EditorLogic e = EditorLogic.fetch;
            Why = "no editor/held";
            // No pick is made while a part is held, so every switched-off collider comes back on
            // during a drag.
            if (e == null || e.ship == null || e.editorCamera == null || EditorLogic.SelectedPart != null) return;

            if (!TestRay.HasValue
                && EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) return;

            Ray ray = TestRay ?? e.editorCamera.ScreenPointToRay(Input.mousePosition);

            // off is passed so colliders opened on earlier frames still count; on a null result
            // want stays empty and Update turns them all back on.
            if (MSLPickThrough.Find(e.ship.parts, ray, ~0, QueryTriggerInteraction.Collide, off, enclosing, out Why) == null) return;
            want.AddRange(enclosing);
        }

        void OnDestroy()
        {
            foreach (Collider c in off)
                if (c != null) c.enabled = true;
            off.Clear();
        }
    }
}
