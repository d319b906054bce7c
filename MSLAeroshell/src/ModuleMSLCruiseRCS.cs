/*
 * Each module's FixedUpdate calls Solve, but only the first call in a physics step for a vessel
 * does the work. That call stores every port's throttle in the static groups table, keyed by
 * vessel id, and later calls in the same step reuse it. Each module then looks up its own
 * transforms, turns the throttle into thrust through CalculateThrust, and pushes the part at each
 * port. The solve reads inputRot, inputLin and usePrecision from whichever module calls first, and
 * applies them to the whole group.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MSLAeroshell {
    // Balanced cruise-stage attitude control. All balanced modules on a vessel share one
    // allocation per physics step: per-port throttles in [0,1] are solved as a regularized
    // least-squares problem against the commanded torque and force (relative to the
    // vessel's current CoM) by projected Gauss-Seidel, warm-started from the last step.
    // Each module then applies its own ports' thrust. If the stock ModuleRCS members
    // cannot be reached by reflection, or balanced is off, stock allocation is used.
    public class ModuleMSLCruiseRCS : ModuleRCSFX {
        /// <summary>
        /// If any of these lookups returns null, ReflectionOk is false and every module falls back
        /// to base.FixedUpdate.
        /// </summary>
        private const BindingFlags Priv = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo fInputRot = typeof(ModuleRCS).GetField("inputRot", Priv);
        private static readonly FieldInfo fInputLin = typeof(ModuleRCS).GetField("inputLin", Priv);
        private static readonly FieldInfo fUsePrecision = typeof(ModuleRCS).GetField("usePrecision", Priv);
        private static readonly FieldInfo fExhaustVel = typeof(ModuleRCS).GetField("exhaustVel", Priv);
        private static readonly FieldInfo fTotalThrust = typeof(ModuleRCS).GetField("totalThrustForce", Priv);
        private static readonly FieldInfo fIsOperating = typeof(ModuleRCS).GetField("isOperating", Priv);
        private static readonly MethodInfo mPropStatus = typeof(ModuleRCS).GetMethod("UpdatePropellantStatus", Priv);
        /// <summary>
        /// Static, so it is shared by every instance across vessels. Entries are only pruned when a
        /// group for a new vessel id is created.
        /// </summary>
        private static readonly Dictionary<Guid, Group> groups = new Dictionary<Guid, Group>();
        /// <summary>
        /// Static, so the status message is logged once, not once per part.
        /// </summary>
        private static bool reflectionLogged;

        [KSPField]
        public bool balanced = true;
        /// <summary>
        /// Multiplies both the force rows and the force command, so a force error weighs
        /// forceWeight squared against a torque error in the fit.
        /// </summary>
        [KSPField]
        public float forceWeight = 1f;
        /// <summary>
        /// Scaled by torqueSum squared in Solve to give a per-throttle penalty, so idle ports are
        /// favoured when the fit barely changes.
        /// </summary>
        [KSPField]
        public float throttleCost = 0.003f;
        [KSPField]
        public float commandScale = 0.8f;
        /// <summary>
        /// Upper bound on Gauss-Seidel sweeps; the loop exits earlier once no throttle moves by
        /// 1e-5 or more.
        /// </summary>
        [KSPField]
        public int sweeps = 40;

        /// <summary>
        /// stamp is the fixedTime of the last solve, throttle holds this step's result, warm holds
        /// the previous result, and partCount detects changes to the vessel.
        /// </summary>
        private class Group {
            public double stamp = double.NaN;
            public readonly List<ModuleMSLCruiseRCS> modules = new List<ModuleMSLCruiseRCS>();
            public readonly Dictionary<Transform, float> throttle = new Dictionary<Transform, float>();
            public readonly Dictionary<Transform, float> warm = new Dictionary<Transform, float>();
            public int partCount = -1;
        }

        public override void OnStart(StartState state) {
            base.OnStart(state);
            if (!reflectionLogged) {
                reflectionLogged = true;
                Debug.Log("[MSL] ModuleMSLCruiseRCS: balanced REA allocation " +
                    (ReflectionOk ? "ready" : "MISSING ModuleRCS members, stock allocation used"));
            }
        }

        private bool ReflectionOk {
            get {
                return fInputRot != null && fInputLin != null && fUsePrecision != null &&
                    fExhaustVel != null && fTotalThrust != null && fIsOperating != null &&
                    mPropStatus != null;
            }
        }

        /// <summary>
        /// Writes rcs_active as a side effect, so calling it from Solve for other modules also
        /// refreshes their flag.
        /// </summary>
        private bool Firing() {
            if (!moduleIsEnabled || vessel == null || !rcsEnabled || IsAdjusterBreakingRCS())
                return false;
            if (part.ShieldedFromAirstream && !shieldedCanThrust) return false;
            rcs_active = vessel.ActionGroups[KSPActionGroup.RCS];
            return rcs_active;
        }

        /// <summary>
        /// A port at exactly the world origin is treated as unusable.
        /// </summary>
        private static bool Usable(Transform t) {
            return t != null && t.position != Vector3.zero && t.gameObject.activeInHierarchy;
        }

        private Vector3 Exhaust(Transform t) {
            return useZaxis ? t.forward : t.up;
        }

        public void FixedUpdate() {
            if (!ReflectionOk || !balanced) {
                base.FixedUpdate();
                return;
            }
            // Cleared first, so every early return below leaves the module reported as not
            // operating.
            fIsOperating.SetValue(this, false);
            if (!HighLogic.LoadedSceneIsFlight) return;
            if (TimeWarp.CurrentRate > 1f && TimeWarp.WarpMode == TimeWarp.Modes.HIGH) {
                DeactivatePowerFX();
                return;
            }
            tC = thrusterTransforms.Count;
            // The array is resized if the transform count changed and zeroed, so ports skipped
            // below report zero thrust.
            if (thrustForces.Length != tC) thrustForces = new float[tC];
            for (int i = 0; i < tC; i++) thrustForces[i] = 0f;
            fTotalThrust.SetValue(this, 0f);
            realISP = atmosphereCurve.Evaluate((float)part.staticPressureAtm);
            // Exhaust velocity follows the Isp evaluated at the current static pressure.
            fExhaustVel.SetValue(this, realISP * G * ispMult);
            if (!Firing()) {
                DeactivateFX();
                return;
            }
            Vector3 rot = (Vector3)fInputRot.GetValue(this);
            Vector3 lin = (Vector3)fInputLin.GetValue(this);
            if (rot == Vector3.zero && lin == Vector3.zero) {
                DeactivateFX();
                return;
            }
            // This may return a group already solved this step by another module; its throttle map
            // covers every port of every firing balanced module.
            Group group = Solve();
            mPropStatus.Invoke(this, null);
            float fxScale = 1f / thrusterPower;
            float total = 0f;
            bool operating = false;
            bool success = false;
            for (int i = 0; i < tC; i++) {
                Transform t = thrusterTransforms[i];
                if (!Usable(t)) continue;
                float throttle;
                // Ports missing from the map get zero, for example when Solve found no usable
                // ports.
                if (!group.throttle.TryGetValue(t, out throttle)) throttle = 0f;
                float thrust = CalculateThrust(throttle * thrusterPower * thrustPercentage * 0.01f, ref success);
                thrustForces[i] = thrust;
                bool fired = thrust > 0f && success;
                operating |= fired;
                // The effect level is thrust over thrusterPower, clamped; with thrusterPower 1 and
                // thrust 0.05 it becomes 0.1.
                UpdatePowerFX(fired, i, Mathf.Clamp(thrust * fxScale, 0.1f, 1f));
                if (fired && !isJustForShow) {
                    total += thrust;
                    // Thrust acts against the exhaust direction, applied at the port, so it
                    // produces both force and torque.
                    part.AddForceAtPosition(-Exhaust(t) * thrust, t.position);
                }
            }
            fTotalThrust.SetValue(this, total);
            fIsOperating.SetValue(this, operating);
        }

        // Solves the shared allocation once per fixed step for the vessel's group.
        private Group Solve() {
            Group group;
            // A new vessel id is the only moment stale groups are pruned.
            if (!groups.TryGetValue(vessel.id, out group)) {
                DropStaleGroups();
                group = new Group();
                groups[vessel.id] = group;
            }
            double now = Time.fixedTime;
            // The initial NaN stamp never equals a time, so the first call always solves.
            if (group.stamp == now) return group;
            group.stamp = now;
            // The module list is rebuilt when the part count changes, when it is empty, or when a
            // module is gone or now on another vessel, for example after decoupling or docking.
            if (group.partCount != vessel.parts.Count || group.modules.Count == 0 ||
                group.modules.Exists(m => m == null || m.vessel != vessel)) {
                group.modules.Clear();
                group.modules.AddRange(vessel.FindPartModulesImplementing<ModuleMSLCruiseRCS>());
                group.partCount = vessel.parts.Count;
            }
            // Cleared before the n == 0 return, so no port keeps last step's throttle.
            group.throttle.Clear();

            List<Transform> ports = new List<Transform>();
            List<Vector3> forces = new List<Vector3>();
            List<Vector3> arms = new List<Vector3>();
            Vector3 com = vessel.CurrentCoM;
            for (int i = 0; i < group.modules.Count; i++) {
                ModuleMSLCruiseRCS module = group.modules[i];
                if (!module.balanced || !module.Firing()) continue;
                float power = module.thrusterPower * module.thrustPercentage * 0.01f;
                for (int k = 0; k < module.thrusterTransforms.Count; k++) {
                    Transform t = module.thrusterTransforms[k];
                    if (!Usable(t)) continue;
                    ports.Add(t);
                    forces.Add(-module.Exhaust(t) * power);
                    // Arms are taken from the current centre of mass, so the torques follow CoM
                    // shifts as propellant is used.
                    arms.Add(t.position - com);
                }
            }
            int n = ports.Count;
            if (n == 0) return group;

            // These are the calling module's inputs, used for the whole group.
            Vector3 rot = (Vector3)fInputRot.GetValue(this);
            Vector3 lin = (Vector3)fInputLin.GetValue(this);
            // Rows 0-2: torque per unit throttle, rows 3-5: weighted force.
            double[,] effect = new double[6, n];
            double torqueSum = 0d;
            double forceSum = 0d;
            double leverSum = 0d;
            int leverCount = 0;
            for (int j = 0; j < n; j++) {
                Vector3 torque = Vector3.Cross(arms[j], forces[j]);
                effect[0, j] = torque.x;
                effect[1, j] = torque.y;
                effect[2, j] = torque.z;
                effect[3, j] = forces[j].x * forceWeight;
                effect[4, j] = forces[j].y * forceWeight;
                effect[5, j] = forces[j].z * forceWeight;
                torqueSum += torque.magnitude;
                forceSum += forces[j].magnitude;
                // Torque over force magnitude is the perpendicular lever distance; only levers
                // above 1 count toward the precision average.
                float lever = forces[j].sqrMagnitude > 0f ? torque.magnitude / forces[j].magnitude : 0f;
                if (lever > 1f) {
                    leverSum += lever;
                    leverCount++;
                }
            }
            // Integer division: with n = 8 and commandScale 0.8, the summed magnitudes are scaled
            // by 0.2; n = 1 gives Max(1, 0) = 1.
            torqueSum *= commandScale / Math.Max(1, n / 2);
            forceSum *= commandScale / Math.Max(1, n / 2);
            float precision = 1f;
            if ((bool)fUsePrecision.GetValue(this))
                precision = useLever ? (leverCount > 0 ? (float)(leverCount / leverSum) : 1f) : precisionFactor;
            Vector3 torqueCommand = -rot * (float)torqueSum * precision;
            Vector3 forceCommand = -lin * (float)forceSum * precision * forceWeight;
            double[] target = {
                torqueCommand.x, torqueCommand.y, torqueCommand.z,
                forceCommand.x, forceCommand.y, forceCommand.z };

            // Normal equations: gram * t = rhs, with a linear throttle cost.
            double[,] gram = new double[n, n];
            double[] rhs = new double[n];
            double[] throttles = new double[n];
            // The penalty scales with torqueSum squared, matching the scale of the rhs terms.
            double cost = throttleCost * torqueSum * torqueSum;
            for (int j = 0; j < n; j++) {
                // rhs is effect-transpose times target minus the cost, the negated gradient of
                // half the squared error plus cost times the throttle sum, taken at zero throttle.
                for (int k = 0; k < 6; k++) rhs[j] += effect[k, j] * target[k];
                rhs[j] -= cost;
                for (int l = j; l < n; l++) {
                    double dot = 0d;
                    for (int k = 0; k < 6; k++) dot += effect[k, j] * effect[k, l];
                    gram[l, j] = dot;
                    gram[j, l] = dot;
                }
                // The floor keeps the division in the sweep finite for ports with no effect.
                if (gram[j, j] < 1e-9) gram[j, j] = 1e-9;
                float warmStart;
                // Ports solved last step start from their previous throttle; new ports start at
                // zero.
                throttles[j] = group.warm.TryGetValue(ports[j], out warmStart) ? warmStart : 0d;
            }

            // Projected Gauss-Seidel over the box [0,1].
            for (int sweep = 0; sweep < sweeps; sweep++) {
                double change = 0d;
                for (int j = 0; j < n; j++) {
                    // residual is the gradient component for port j, using throttles already
                    // updated in this sweep.
                    double residual = -rhs[j];
                    for (int k = 0; k < n; k++) residual += gram[j, k] * throttles[k];
                    double next = throttles[j] - residual / gram[j, j];
                    // Clamping after each coordinate step keeps every throttle inside [0,1].
                    next = next < 0d ? 0d : next > 1d ? 1d : next;
                    change = Math.Max(change, Math.Abs(next - throttles[j]));
                    throttles[j] = next;
                }
                if (change < 1e-5) break;
            }

            // Cleared so ports that no longer fire drop out of the warm start.
            group.warm.Clear();
            for (int j = 0; j < n; j++) {
                // Values below 1e-4 are snapped to zero, in both the output and the warm start.
                float value = throttles[j] < 0.0001 ? 0f : (float)throttles[j];
                group.throttle[ports[j]] = value;
                group.warm[ports[j]] = value;
            }
            return group;
        }

        // Removes groups whose modules are all gone or belong to another vessel.
        private static void DropStaleGroups() {
            // Ids are gathered first because a Dictionary cannot be changed while it is being
            // enumerated.
            List<Guid> stale = new List<Guid>();
            foreach (KeyValuePair<Guid, Group> kv in groups) {
                Guid id = kv.Key;
                // TrueForAll is true on an empty list, so a group with no modules is also dropped.
                if (kv.Value.modules.TrueForAll(m => m == null || m.vessel == null || m.vessel.id != id))
                    stale.Add(id);
            }
            for (int i = 0; i < stale.Count; i++) groups.Remove(stale[i]);
        }
    }
}
