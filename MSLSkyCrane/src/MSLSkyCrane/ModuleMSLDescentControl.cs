using System;
using System.Collections.Generic;
using UnityEngine;

namespace MSLSkyCrane
{
    // Steering for a cluster of fixed engines.
    //
    // Each engine gets its own throttle share so the cluster makes the
    // commanded torque. See DescentMixer.
    //
    // RCS on the cluster's RCS parts is held off for the whole powered
    // descent by default; holdRcsInPoweredFlight = false leaves it on.
    public class ModuleMSLDescentControl : PartModule, ITorqueProvider
    {
        [KSPField]
        public string engineID = "";

        // The most an engine may be split from the cluster mean, as a
        // fraction of its thrust.
        [KSPField]
        public float maxSplit = 0.85f;

        [KSPField]
        public float authority = 1f;

        [KSPField(guiName = "#MSL_SkyCrane_UI_MLE_split",
                  guiFormat = "F2",
                  groupName = "mslSkyCrane",
                  groupDisplayName = "#MSL_SkyCrane_UI_grp_SkyCrane")]
        public float splitDisplay;

        [KSPField]
        public bool holdRcsInPoweredFlight = true;

        [NonSerialized] public Vector3? overrideCommand;
        [NonSerialized] public float? overrideThrottle;

        public readonly List<ModuleEngines> engines = new List<ModuleEngines>();
        readonly List<Transform> nozzles = new List<Transform>();
        readonly List<Part> scan = new List<Part>();
        readonly List<ModuleRCS> heldRcs = new List<ModuleRCS>();

        bool singlePart;
        int n;
        // Thrust arms through each engine's nozzle.
        Vector3[] unitArms;
        DescentMixer mixer;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            Collect();
            if (HighLogic.LoadedSceneIsFlight)
                GameEvents.onVesselWasModified.Add(OnModified);
        }

        void OnDestroy()
        {
            GameEvents.onVesselWasModified.Remove(OnModified);
        }

        void OnModified(Vessel v)
        {
            if (v == vessel) Collect();
        }

        // "" matches any engine.
        bool Matches(ModuleEngines e)
        {
            return engineID == "" || e.engineID == engineID;
        }

        void Collect()
        {
            // Hand back normal throttle before clearing the list, unless
            // the throttle is overridden.
            if (overrideThrottle == null)
                ReleaseThrottles();
            engines.Clear();
            nozzles.Clear();

            // One engine module with several nozzles on this part: each
            // nozzle becomes an entry of the engine list.
            singlePart = false;
            foreach (var e in part.FindModulesImplementing<ModuleEngines>())
            {
                if (Matches(e) && e.thrustTransforms.Count > 0)
                {
                    singlePart = true;
                    foreach (Transform t in e.thrustTransforms)
                    {
                        engines.Add(e);
                        nozzles.Add(t);
                    }
                    // Only the first matching engine module on this part is used.
                    break;
                }
            }

            // Walks every descendant breadth-first, using each matching engine's first nozzle
            // only.
            if (!singlePart)
            {
                scan.Clear();
                scan.AddRange(part.children);
                for (int i = 0; i < scan.Count; i++)
                {
                    Part p = scan[i];
                    foreach (var e in p.FindModulesImplementing<ModuleEngines>())
                    {
                        if (Matches(e) && e.thrustTransforms.Count > 0)
                        {
                            engines.Add(e);
                            nozzles.Add(e.thrustTransforms[0]);
                        }
                    }
                    scan.AddRange(p.children);
                }
            }

            // Arrays and mixer are rebuilt only when the engine count changes, so a re-collect
            // with the same count keeps the existing mixer.
            if (engines.Count != n)
            {
                n = engines.Count;
                unitArms = new Vector3[n];
                mixer = n > 0 ? new DescentMixer(n) : null;
            }
        }

        void ReleaseThrottles()
        {
            // The single-part split goes through multipliers, so there is no independent throttle
            // to hand back.
            if (singlePart) return;
            foreach (var e in engines)
            {
                if (e == null) continue;
                e.independentThrottle = false;
                e.independentThrottlePercentage = 0;
            }
        }

        // finalThrust is zero when the vessel has no fuel, so this marks
        // a dry cluster as not firing.
        bool Burning()
        {
            for (int i = 0; i < n; i++)
            {
                var e = engines[i];
                if (e != null && e.EngineIgnited && e.finalThrust > 0)
                    return true;
            }
            return false;
        }

        // True when some engine is ignited and not flamed out.
        bool Ignited()
        {
            for (int i = 0; i < n; i++)
            {
                var e = engines[i];
                if (e != null && e.EngineIgnited && !e.flameout)
                    return true;
            }
            return false;
        }

        float FinalThrust()
        {
            float sum = 0;
            if (singlePart)
                return n > 0 && engines[0] != null ? engines[0].finalThrust : 0;
            for (int i = 0; i < n; i++)
                if (engines[i] != null)
                    sum += engines[i].finalThrust;
            return sum;
        }

        // Each engine's thrust arm through its nozzle about the vessel's
        // centre of mass. Length is n.
        Vector3[] UnitArms()
        {
            Vector3 cm = vessel.CoM;
            // Reuses the unitArms buffer, so the next call overwrites the returned array.
            for (int i = 0; i < n; i++)
            {
                Transform t = nozzles[i];
                // Torque per unit of thrust pushing along -forward. A missing nozzle gets a zero
                // arm and adds no torque.
                unitArms[i] = t != null
                    ? Vector3.Cross(t.position - cm, -t.forward)
                    : Vector3.zero;
            }
            return unitArms;
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || n == 0 || vessel == null)
                return;

            // With a single engine module the split goes through its
            // thrustTransformMultipliers; stays null for several modules.
            var mults = singlePart ? engines[0].thrustTransformMultipliers : null;
            // Until the multiplier list has one entry per nozzle, the frame does nothing, not even
            // the RCS hold.
            if (singlePart && (mults == null || mults.Count != n))
                return;

            // Under a throttle override, ignition alone counts as burning, even at zero thrust.
            bool burning = overrideThrottle != null
                ? Ignited()
                : Burning();
            HoldRcs(holdRcsInPoweredFlight && burning);

            if (!burning)
            {
                // Give every nozzle or engine back its even share.
                if (singlePart)
                    for (int i = 0; i < n; i++) mults[i] = 1f / n;
                else
                    ReleaseThrottles();
                splitDisplay = 0;
                return;
            }

            Transform reference = vessel.ReferenceTransform;
            Vector3 cmd;
            if (overrideCommand != null)
                cmd = overrideCommand.Value;
            else
            {
                var ctrl = vessel.ctrlState;
                cmd = new Vector3(ctrl.pitch, ctrl.roll, ctrl.yaw);
            }
            // An override command holds for one frame only.
            overrideCommand = null;
            // Pitch, roll and yaw map to the reference transform's x, y and z. Rotating into world
            // space matches the world-space arms and keeps the magnitude.
            Vector3 worldCmd = reference.rotation * -cmd;
            var crossVecs = UnitArms();
            for (int i = 0; i < n; i++)
                mixer.SetArm(i, crossVecs[i].x, crossVecs[i].y, crossVecs[i].z);
            mixer.Mix(worldCmd.x, worldCmd.y, worldCmd.z, worldCmd.magnitude,
                      authority, maxSplit);
            // Example: maxSplit 0.85, command magnitude 0.5, authority 1 gives 0.425.
            splitDisplay = (float)(maxSplit *
                Math.Min(1d, (double)worldCmd.magnitude) * authority);
            if (singlePart)
            {
                for (int i = 0; i < n; i++)
                    mults[i] = mixer.Weights[i];
                return;
            }
            float t = overrideThrottle == null
                ? vessel.ctrlState.mainThrottle
                : Mathf.Clamp01(overrideThrottle.Value);
            // No engine can go past full throttle, so scale the whole
            // cluster down together when the highest-weighted one would.
            float hot = 0;
            // An even weight of 1/n gives the plain throttle t. Example: n = 4, t = 0.9, top
            // weight 0.35 gives hot 1.26 and restore 0.794. The top engine then runs at 100% and
            // an even-weight engine at about 71%.
            for (int i = 0; i < n; i++) hot = Mathf.Max(hot, t * n * mixer.Weights[i]);
            float restore = hot > 1 ? 1 / hot : 1;
            for (int i = 0; i < n; i++)
            {
                var e = engines[i];
                if (e == null) continue;
                e.independentThrottle = true;
                e.independentThrottlePercentage =
                    Mathf.Clamp(100f * t * n * mixer.Weights[i] * restore, 0, 100);
            }
        }

        void HoldRcs(bool hold)
        {
            if (hold)
            {
                // Disable the RCS modules on the cluster's own RCS parts
                // and remember them for re-enabling.
                foreach (var p in part.children)
                {
                    // Only direct children are checked.
                    if (p.partInfo == null || p.partInfo.name != "MSL.SC.RCS") continue;
                    foreach (var rcs in p.FindModulesImplementing<ModuleRCS>())
                    {
                        // Modules already off are skipped. Calling this every frame therefore
                        // doesn't re-add held modules, and modules the player had switched off
                        // stay off on release.
                        if (!rcs.rcsEnabled) continue;
                        rcs.rcsEnabled = false;
                        heldRcs.Add(rcs);
                    }
                }
            }
            else if (heldRcs.Count > 0)
            {
                foreach (var rcs in heldRcs) if (rcs != null) rcs.rcsEnabled = true;
                heldRcs.Clear();
            }
        }

        // Same range on both signs.
        public void GetPotentialTorque(out Vector3 pos, out Vector3 neg)
        {
            pos = neg = Vector3.zero;
            if (n == 0 || vessel == null || !Burning()) return;
            var cross = UnitArms();
            Vector3 sum = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                // Arms are in world space; torque is reported about the reference transform's
                // axes.
                Vector3 v = vessel.ReferenceTransform.InverseTransformDirection(cross[i]);
                sum += new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
            }
            // Example: n = 4, 400 total thrust, and each arm with |x| = 2. That gives sum.x = 8,
            // and 8 * 100 * 0.85 * 0.5 = 340.
            pos = neg = sum * (FinalThrust() / n) * maxSplit * 0.5f;
        }
    }
}
