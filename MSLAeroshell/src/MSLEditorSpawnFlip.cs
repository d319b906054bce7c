using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MSLAeroshell {
    // Editor spawn orientation for the Backshell and the parachute part: newly created
    // parts of these names spawn flipped 180 degrees about the X axis. A cold root part is
    // flipped one frame later and its rotation is stored in attRotation0.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class MSLEditorSpawnFlip : MonoBehaviour {
        private static readonly HashSet<string> Names = new HashSet<string> {
            "MSL.Backshell", "MSL.AS.Parachute"};
        /// <summary>
        /// A half turn about X turns the part upside down.
        /// </summary>
        private static readonly Quaternion Flip = Quaternion.AngleAxis(180, Vector3.right);
        void Start() { GameEvents.onEditorPartEvent.Add(PartEvent); }
        void OnDestroy() { GameEvents.onEditorPartEvent.Remove(PartEvent); }
        private static bool ShouldFlip(Part p) {
            return p != null && p.partInfo != null &&
                Names.Contains(p.partInfo.name);
        }
        private void PartEvent(ConstructionEventType type, Part p) {
            // Only newly created parts with these names and no children are flipped. A part
            // created with children attached keeps its rotation.
            if (type != ConstructionEventType.PartCreated || !ShouldFlip(p) ||
                p.children.Count > 0) return;
            EditorLogic e = EditorLogic.fetch;
            if (e == null) return;
            if (p == EditorLogic.RootPart) {
                // A root part on an empty ship is not flipped here; FlipRoot handles it one frame
                // later.
                if (e.ship == null || e.ship.parts.Count == 0) {
                    StartCoroutine(FlipRoot(p));
                    return;
                }
            }
            // Only the freshly selected part with an untouched attRotation is flipped.
            if (EditorLogic.SelectedPart != p || p.attRotation != Quaternion.identity) return;
            p.attRotation = Flip;
            // Same composition as the part's usual rotation, with attRotation holding the flip.
            p.transform.rotation = e.vesselRotation * p.initRotation * p.attRotation;
        }
        // Deferred one frame; applies only while the part is still the sole root part.
        private IEnumerator FlipRoot(Part p) {
            yield return null;
            EditorLogic e = EditorLogic.fetch;
            if (p == null || e == null || EditorLogic.RootPart != p || e.ship == null ||
                e.ship.parts.Count != 1) yield break;
            // The root flip ignores initRotation. The resulting world rotation becomes
            // attRotation0.
            p.transform.rotation = e.vesselRotation * Flip;
            p.attRotation0 = p.transform.rotation;
            // Tells editor listeners the ship changed after the deferred rotation.
            GameEvents.onEditorShipModified.Fire(e.ship);
        }
    }
}
