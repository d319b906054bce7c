using System.Collections.Generic;
using UnityEngine;

namespace MSLAeroshell {
    // Flight-scene pick-through: when the hovered part is an MSL component or the parent of
    // one, the hover is retargeted from the parent to the component child that
    // MSLPickThrough.Find picks along the mouse ray. The result is cached per frame and
    // per tested parent, and the retarget runs in several timing stages.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class MSLFlightPickThrough : MonoBehaviour {
        /// <summary>
        /// Retarget is registered in each of these stages, so the retarget is re-applied at every
        /// stage. The per-frame cache below keeps Test to one run per parent per frame.
        /// </summary>
        private static readonly TimingManager.TimingStage[] Stages = {
            TimingManager.TimingStage.Early, TimingManager.TimingStage.Earlyish,
            TimingManager.TimingStage.Normal, TimingManager.TimingStage.FashionablyLate,
            TimingManager.TimingStage.Late, TimingManager.TimingStage.BetterLateThanNever
        };
        public static string Why = "";
        // Test hook: when set, used instead of the mouse ray and the camera checks.
        public static Ray? TestRay;
        /// <summary>
        /// Reused buffers, so no lists are allocated per test. enclosing is only handed to
        /// MSLPickThrough.Find.
        /// </summary>
        private readonly List<Collider> enclosing = new List<Collider>();
        private readonly List<Part> components = new List<Part>();
        private Part testedParent;
        private Part pick;
        private int frame = -1;
        void Start() {
            foreach (TimingManager.TimingStage stage in Stages)
                TimingManager.UpdateAdd(stage, Retarget);
        }
        void OnDestroy() {
            foreach (TimingManager.TimingStage stage in Stages)
                TimingManager.UpdateRemove(stage, Retarget);
        }
        private void Retarget() {
            Part hovered = Mouse.HoveredPart;
            if (hovered == null) return;
            // A hovered component is tested through its parent. Hovering the parent or any of its
            // components therefore shares one cache entry.
            Part parent = MSLPickThrough.Component(hovered) ? hovered.parent : hovered;
            // The cache key is the frame plus the tested parent. A different parent within the
            // same frame reruns Test.
            if (frame != Time.frameCount || testedParent != parent) {
                frame = Time.frameCount;
                testedParent = parent;
                pick = Test(parent);
            }
            // Only a hover still on the pick's parent is moved. A hover already on a component
            // child is left alone.
            if (pick != null && hovered == pick.parent) Mouse.HoveredPart = pick;
        }
        private Part Test(Part parent) {
            // Why holds the reason for the last early return. On the full path it is set by Find.
            Why = "no components under " + parent.partInfo.name;
            components.Clear();
            foreach (Part child in parent.children)
                if (MSLPickThrough.Component(child)) components.Add(child);
            if (components.Count == 0) return null;
            Ray ray;
            if (TestRay != null) ray = TestRay.Value;
            else {
                Why = "no camera";
                Camera cam = CameraManager.GetCurrentCamera();
                CameraManager manager = CameraManager.Instance;
                // IVA and Internal camera modes give no pick.
                if (cam == null || !cam.enabled || manager == null ||
                    manager.currentCameraMode == CameraManager.CameraMode.IVA ||
                    manager.currentCameraMode == CameraManager.CameraMode.Internal) return null;
                ray = cam.ScreenPointToRay(Input.mousePosition);
            }
            return MSLPickThrough.Find(components, ray, Part.layerMask.value,
                QueryTriggerInteraction.UseGlobal, null, enclosing, out Why);
        }
    }
}
