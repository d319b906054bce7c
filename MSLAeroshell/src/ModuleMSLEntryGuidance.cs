/*
 * Flies a guided atmospheric entry for the vessel carrying this part. FixedUpdate estimates drag
 * coefficient and lift-to-drag from the change in surface velocity, replans a bank magnitude once
 * per second by bisecting over EntryRangePredictor, and picks the bank side from the crossrange
 * error. It then turns the slewed bank command into a target attitude quaternion, and Steer,
 * attached to the vessel's fly-by-wire callback, turns the attitude error into clamped pitch, roll
 * and yaw inputs. Balance-mass counts and the control part's RCS list are cached and rebuilt only
 * after vessel-modified events or a part-count change. Guidance stops itself when the parachute
 * deploys or the part on the top attach node is gone.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MSLAeroshell
{
    /// <summary>Entry bank guidance with RCS attitude steering.</summary>
    public class ModuleMSLEntryGuidance : PartModule
    {
        /// <summary>
        /// Group identifiers for the guidance and telemetry panel groups; T is shared by every
        /// read-only telemetry field below.
        /// </summary>
        private const string G = "mslGuidance";
        private const string GN = "#MSL_Aeroshell_UI_grp_Guidance";
        private const string T = "mslEntryData";
        private const string TN = "#MSL_Aeroshell_UI_grp_Telemetry";
        [KSPField(guiName = "#MSL_Aeroshell_UI_Guidance_status")]
        public string status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_off");
        [KSPField(isPersistant = true)]
        public bool guidanceEnabled;
        [KSPField]
        public float trimAoA = 16f;
        [KSPField]
        public float referenceArea = 15.904f;
        /// <summary>
        /// RCS modules on the control part and its direct children whose part names start with
        /// "MSL.SC.". It is filled by RefreshTopology, and FixedUpdate keeps each of them enabled.
        /// </summary>
        private readonly List<ModuleRCS> controlRcs = new List<ModuleRCS>();
        /// <summary>
        /// Cache validity for RefreshTopology: the cache is reused only while this flag is clear,
        /// the vessel is the same object and the part count matches.
        /// </summary>
        private bool topologyDirty = true;
        private int topologyPartCount = -1;
        private Vessel topologyVessel;
        /// <summary>
        /// Part counts of "MSL.EBMD" and "MSL.CBMD" from the last topology walk, returned by Count
        /// without walking the parts again.
        /// </summary>
        private int cachedEntryMasses;
        private int cachedCruiseMasses;
        [KSPField(isPersistant = true, guiName = "#MSL_Aeroshell_UI_Target_latitude")]
        public float targetLatitude = -4.5895f;
        [KSPField(isPersistant = true, guiName = "#MSL_Aeroshell_UI_Target_longitude")]
        public float targetLongitude = 137.4417f;
        [KSPField] public bool autoEntryMassRelease = true;
        [KSPField] public float entryMassReleaseSpeed = 800f;
        [KSPField] public float headingAlignmentSpeed = 1100f;
        [KSPField] public float reversalDeadbandConst = 0.005f;
        [KSPField] public float reversalDeadbandQuad = 5e-9f;
        [KSPField] public float firstReversalScale = 0.5f;
        [KSPField] public float minimumBankGrowing = 15f;
        [KSPField] public bool autoCruiseMassRelease = true;
        /// <summary>
        /// Universal time at which the bank first stayed settled for the cruise-mass auto-release;
        /// -1 means it is not settled now.
        /// </summary>
        private double settledSince = -1d;
        [KSPField(isPersistant = true, guiName = "#MSL_Aeroshell_UI_Estimated_drag_coefficient", guiFormat = "F2",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float estimatedCd = 1.6f;
        [KSPField(isPersistant = true, guiName = "#MSL_Aeroshell_UI_Measured_lift_drag", guiFormat = "F3",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float measuredLiftDrag = 0.24f;
        [KSPField(isPersistant = true, guiName = "#MSL_Aeroshell_UI_Manual_bank")] public bool manualBank;
        [KSPField(isPersistant = true, guiName = "#MSL_Aeroshell_UI_Manual_bank_angle")] public float manualBankAngle;
        [KSPField(isPersistant = true, guiName = "#MSL_Aeroshell_UI_Bank_command", guiFormat = "F1", guiUnits = "°",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float bankCommand;
        /// <summary>
        /// Bank target that bankCommand slews toward. It changes only on manual bank or on a jump
        /// of at least bankCommandStep, so small replanning noise does not move the command.
        /// </summary>
        private float heldBank;
        /// <summary>
        /// Unsigned bank from the last SolveBank, in degrees. It is written by the 1 Hz replan and
        /// by PreBank, and read every tick to build longitudeBank.
        /// </summary>
        private float bankMagnitude = 65f;
        /// <summary>
        /// Crossrange error from the previous tick, used only to tell whether its magnitude is
        /// growing.
        /// </summary>
        private double previousCrossrange;
        /// <summary>
        /// Hysteresis latch for Steer: it is set at attitudeDeadband and cleared below
        /// attitudeSettle, so steering does not toggle on and off near a single threshold.
        /// </summary>
        private bool steeringActive;
        /// <summary>
        /// Heading error and its smoothed rate of change, both in degrees, used as the lead term in
        /// the heading-alignment phase; the first tick only records a sample.
        /// </summary>
        private float previousHeadingError;
        private float headingErrorRate;
        private bool haveHeadingError;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Measured_bank", guiFormat = "F1", guiUnits = "°",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float measuredBank;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Measured_AoA", guiFormat = "F1", guiUnits = "°",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float measuredAoA;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Range_to_target", guiFormat = "F1", guiUnits = " km",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float rangeKm;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Predicted_range", guiFormat = "F1", guiUnits = " km",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float predictedKm;
        [KSPField(guiName = "#MSL_Aeroshell_UI_RCS_command", guiFormat = "F2",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public float commandMagnitude;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Bank_reversals",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public int bankReversals;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Entry_balance_masses",
            groupName = T, groupDisplayName = TN, groupStartCollapsed = true)]
        public int entryMasses;
        /// <summary>
        /// Side of the bank, +1 or -1. It is persistent so the chosen side survives a reload, and
        /// it flips only on a reversal or in PreBank.
        /// </summary>
        [KSPField(isPersistant = true)]
        public int bankSign = 1;
        /// <summary>
        /// Part-local -Z axis. Bank is measured as the roll of this axis about the velocity away
        /// from local vertical, and the attitude solution points it along the commanded lift
        /// direction.
        /// </summary>
        private readonly Vector3 balanceAxis = new Vector3(0f, 0f, -1f);
        [KSPField] public float rangeControlDrag = 1.96f;
        [KSPField] public float terminalRange = 12000f;
        private Part controlPart;
        /// <summary>
        /// Latched once drag deceleration reaches rangeControlDrag and cleared by EnableGuidance;
        /// in the code here it only selects the status text.
        /// </summary>
        [KSPField(isPersistant = true)] public bool rangeControl;
        [KSPField]
        public float rcsAngularAccel = 1.0f; // angular acceleration used for the braking-limited rate
        [KSPField]
        public float maxBodyRate = 10f;      // deg/s
        [KSPField]
        public float aeroControlQ = 0.3f;   // kPa; above this steer about the spin axis only
        [KSPField]
        public float attitudeDeadband = 2f;   // deg; attitude error that starts steering
        [KSPField]
        public float rateDeadband = 0.2f;    // deg/s damping deadband to prevent rate-valve chatter
        [KSPField]
        public float bankCommandStep = 3f;   // held nominal command update threshold
        [KSPField]
        public float attitudeSettle = 0.5f;  // deg; attitude error that stops steering
        [KSPField] public float maximumBank = 100f;
        [KSPField]
        public float dampRateDeadband = 1.5f;// deg/s; off-axis rates below this are not damped
        [KSPField]
        public float bankSlewRate = 10f;     // deg/s rate limit on commanded bank angle
        /// <summary>
        /// Parachute module found by name on the chute part, plus reflection access to its boolean
        /// "oneWasDeployed" field. This lets the chute be read without a compile-time type.
        /// </summary>
        private PartModule chuteModule;
        private FieldInfo chuteDeployed;
        /// <summary>
        /// Part count when FindChute last ran. ChuteOut searches again whenever the count differs.
        /// </summary>
        private int chutePartCount = -1;
        /// <summary>
        /// Vessel whose OnFlyByWire currently calls Steer; null when nothing is attached.
        /// </summary>
        private Vessel hooked;
        /// <summary>
        /// World-space attitude Steer drives toward. FixedUpdate rewrites it each tick, and OnStart
        /// seeds it with the current rotation so the first Steer call sees no error.
        /// </summary>
        private Quaternion wanted;
        /// <summary>
        /// Universal time of the next bank replan. Zero forces a replan on the next eligible tick.
        /// </summary>
        private double nextGuidance;
        /// <summary>
        /// Surface velocity from the previous tick. Differencing it against the current one gives
        /// the measured acceleration.
        /// </summary>
        private Vector3d previousVelocity;
        private bool haveVelocity;
        /// <summary>True once the parachute has deployed.</summary>
        private bool ChuteOut()
        {
            // Decoupling or staging changes the part count, so the chute search is redone before
            // the read.
            if (vessel != null && vessel.parts.Count != chutePartCount) FindChute();
            // The add-on's own parachute module takes priority when found; otherwise the reflected
            // field is read, and false is returned when neither module exists.
            return fallbackChute != null ? fallbackChute.oneWasDeployed
                : chuteModule != null && chuteDeployed != null && (bool)chuteDeployed.GetValue(chuteModule);
        }
        private ModuleMSLParachute fallbackChute;
        [KSPField]
        public float headingAlignmentGain = 3f;
        [KSPField]
        public float headingAlignmentLead = 8f;
        [KSPField]
        public float headingAlignmentMaxBank = 60f;

        /// <summary>
        /// Compares the part's prototype name exactly, so variants with other names never match; a
        /// null part or null partInfo gives false.
        /// </summary>
        private static bool Is(Part p, string name)
        {
            return p != null && p.partInfo != null && p.partInfo.name == name;
        }

        /// <summary>
        /// Invalidate topology caches when my vessel or my part count changes.
        /// </summary>
        /// <param name="changed">The vessel that was just modified (KSP event).</param>
        private void InvalidateTopology(Vessel changed)
        {
            // Also matches the previously cached vessel, so a change to the old vessel after
            // docking or undocking still forces a rebuild.
            if (changed == vessel || changed == topologyVessel) topologyDirty = true;
        }

        /// <summary>
        /// Rebuild the EBMD, CBMD, and SkyCrane control part + child-RCS caches.
        /// O(parts) walk; called once per topology change.
        /// </summary>
        private void RefreshTopology()
        {
            // With no vessel the cache is cleared and left dirty, so the next call with a vessel
            // rebuilds it.
            if (vessel == null) { topologyVessel = null; topologyDirty = true; return; }
            if (!topologyDirty && topologyVessel == vessel && topologyPartCount == vessel.parts.Count) return;
            topologyVessel = vessel;
            topologyPartCount = vessel.parts.Count;
            topologyDirty = false;
            // Counters, control part and RCS list are reset together so nothing from an earlier
            // layout survives the walk.
            cachedEntryMasses = cachedCruiseMasses = 0;
            controlPart = null;
            controlRcs.Clear();
            foreach (var p in vessel.parts)
            {
                // The first "MSL.SkyCrane" found becomes the control part; later ones are ignored.
                if (Is(p, "MSL.EBMD")) cachedEntryMasses++;
                else if (Is(p, "MSL.CBMD")) cachedCruiseMasses++;
                else if (controlPart == null && Is(p, "MSL.SkyCrane")) controlPart = p;
            }
            // With no control part, controlRcs stays empty and FixedUpdate reports no
            // descent-stage RCS.
            if (controlPart == null) return;
            controlRcs.AddRange(controlPart.FindModulesImplementing<ModuleRCS>());
            // Only direct children are searched, not grandchildren.
            foreach (var child in controlPart.children)
            {
                if (child.partInfo != null && child.partInfo.name.StartsWith("MSL.SC."))
                    controlRcs.AddRange(child.FindModulesImplementing<ModuleRCS>());
            }
        }

        /// <summary>
        /// Count live parts with the given part name, using the cached topology walk.
        /// </summary>
        private int Count(string name)
        {
            RefreshTopology();
            if (vessel == null) return 0;
            // These two names come from the cache; any other name costs a full walk over the
            // parts.
            if (name == "MSL.EBMD") return cachedEntryMasses;
            if (name == "MSL.CBMD") return cachedCruiseMasses;
            int n = 0; foreach (var p in vessel.parts) if (Is(p, name)) n++;
            return n;
        }

        /// <summary>
        /// Late part initialization. This method does NOT publish any
        /// panel state; Update does, after the node has settled.
        /// </summary>
        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            wanted = part.transform.rotation;
            // Event subscriptions and the chute and topology lookups happen only in flight.
            // OnDestroy removes the subscriptions, including in scenes where they were never
            // added.
            if (!HighLogic.LoadedSceneIsFlight) return; // no vessel in Editor: Find* would NRE
            GameEvents.onVesselWasModified.Add(InvalidateTopology);
            GameEvents.onVesselGoOffRails.Add(InvalidateTopology);
            FindChute();
            RefreshTopology();
        }

        [KSPEvent(guiActive = false, guiName = "#MSL_Aeroshell_UI_Enable_guidance")]
        public void EnableGuidance()
        {
            // Guidance arms only with exactly six entry balance masses attached; with any other
            // count only the status text changes.
            if (Count("MSL.EBMD") != 6)
            { status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_requires_six_entry_balance_masses"); return; }
            // nextGuidance = 0 forces a bank replan on the first eligible tick, and clearing
            // rangeControl restarts the drag-threshold check.
            guidanceEnabled = true; nextGuidance = 0; rangeControl = false;
            // Starting both the slewed and held commands at the measured bank keeps the first
            // ticks from commanding a sudden roll.
            bankCommand = heldBank = CurrentBank();
        }

        [KSPEvent(guiActive = false, guiName = "#MSL_Aeroshell_UI_Disable_guidance")]
        public void DisableGuidance()
        {
            guidanceEnabled = false;
            status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_off");
            // Detaching Steer here means flight inputs stop being overwritten at once, not on the
            // next FixedUpdate.
            Unhook();
        }

        [KSPAction("#MSL_Aeroshell_UI_Enable_MSL_entry_guidance")]
        public void EnableAction(KSPActionParam p) { EnableGuidance(); }

        [KSPAction("#MSL_Aeroshell_UI_Disable_MSL_entry_guidance")]
        public void DisableAction(KSPActionParam p) { DisableGuidance(); }

        [KSPEvent(guiActive = false, guiName = "#MSL_Aeroshell_UI_Jettison_two_cruise_balance_masses")]
        public void JettisonCruiseMasses()
        {
            Release("MSL.CBMD");
        }

        [KSPEvent(guiActive = false, guiName = "#MSL_Aeroshell_UI_Jettison_six_entry_balance_masses")]
        public void JettisonEntryMasses()
        {
            Release("MSL.EBMD");
        }

        [KSPAction("#MSL_Aeroshell_UI_Jettison_cruise_balance_masses")]
        public void CruiseAction(KSPActionParam p) { JettisonCruiseMasses(); }

        [KSPAction("#MSL_Aeroshell_UI_Jettison_entry_balance_masses")]
        public void EntryAction(KSPActionParam p) { JettisonEntryMasses(); }

        private void Release(string name)
        {
            if (vessel == null) return;
            // The part list is copied first because decoupling changes vessel.parts during the
            // loop.
            foreach (var part in new List<Part>(vessel.parts))
            {
                if (!Is(part, name)) continue;
                var decoupler = part.FindModuleImplementing<ModuleAnchoredDecoupler>();
                // Masses already decoupled are skipped, so repeated calls from the auto-release
                // paths start no second coroutine for the same mass.
                if (decoupler != null && !decoupler.isDecoupled) StartCoroutine(ReleaseMass(part, decoupler));
            }
        }

        /// <summary>
        /// Detaches one balance mass and pushes it clear. Collisions between the mass and every
        /// other vessel part are turned off, the decoupler fires with zero ejection force, and one
        /// physics step later the mass gets a 2.5 m/s velocity change along its own -up. This part
        /// gets the matching opposite impulse (mass × 2.5). Collisions are turned back on 0.4 s
        /// later.
        /// </summary>
        private IEnumerator ReleaseMass(Part mass, ModuleAnchoredDecoupler decoupler)
        {
            var ownColliders = mass.GetComponentsInChildren<Collider>();
            var otherColliders = new List<Collider>();
            // Other colliders are gathered before decoupling, while the mass still belongs to this
            // vessel.
            foreach (var part in vessel.parts)
                if (part != mass) otherColliders.AddRange(part.GetComponentsInChildren<Collider>());
            foreach (var own in ownColliders)
                foreach (var other in otherColliders)
                    if (own != null && other != null) Physics.IgnoreCollision(own, other, true);

            // The push direction is captured before decoupling, in the attached pose.
            var away = -mass.transform.up;
            decoupler.ejectionForce = 0f;
            decoupler.Decouple();
            // The push waits one physics step so it acts on the mass's own rigidbody after the
            // split.
            yield return new WaitForFixedUpdate();
            if (mass != null && mass.Rigidbody != null)
            {
                mass.Rigidbody.AddForce(away * 2.5f, ForceMode.VelocityChange);
                if (part.Rigidbody != null)
                    part.Rigidbody.AddForce(-away * mass.Rigidbody.mass * 2.5f, ForceMode.Impulse);
            }
            yield return new WaitForSeconds(0.4f);
            foreach (var own in ownColliders)
                foreach (var other in otherColliders)
                    if (own != null && other != null) Physics.IgnoreCollision(own, other, false);
        }

        [KSPEvent(guiActive = false, guiName = "#MSL_Aeroshell_UI_Target_nominal_entry_endpoint")]
        public void SetNominalTarget()
        {
            // Below 100 m/s the surface velocity gives no usable downrange direction, so nothing
            // is changed.
            if (vessel == null || vessel.srfSpeed < 100) return;
            Vector3d outward = (vessel.CoMD - vessel.mainBody.position).normalized;
            Vector3d downrange = Vector3d.Exclude(outward, vessel.srf_velocity).normalized;
            // Aim point is the predicted range at a fixed 45° bank, using the entry mass without
            // the cruise stage, plus terminalRange.
            double nominal = PredictRange(45, EntryMass()) + terminalRange;
            // Arc length divided by radius gives the central angle. For example, 600 km on a 3,000
            // km radius body gives 0.2 rad.
            double angle = nominal / vessel.mainBody.Radius;
            // Rotates the local vertical by that angle toward the horizontal downrange direction,
            // giving a point on the body's surface sphere.
            Vector3d target = vessel.mainBody.position + vessel.mainBody.Radius * (outward * System.Math.Cos(angle) + downrange * System.Math.Sin(angle));
            targetLatitude = (float)vessel.mainBody.GetLatitude(target);
            targetLongitude = (float)vessel.mainBody.GetLongitude(target);
        }

        /// <summary>
        /// Total vessel mass in kg, minus the cruise stage, the cruise balance masses and any part
        /// whose name starts with "MSL.CS.". Their structural and resource mass is removed, leaving
        /// the mass that would enter.
        /// </summary>
        private double EntryMass()
        {
            double m = vessel.GetTotalMass() * 1000d;
            foreach (var p in vessel.parts)
                if (Is(p, "MSL.CruiseStage") || Is(p, "MSL.CBMD") || (p.partInfo != null && p.partInfo.name.StartsWith("MSL.CS."))) m -= (p.mass + p.GetResourceMass()) * 1000d;
            return m;
        }

        private float SolveBank(EntryRangeState prediction, double range)
        {
            // Bisect the bank magnitude whose predicted range reaches the target
            // short of the terminal range.
            double low = 0, high = maximumBank;
            // Seven halvings of the 0 to maximumBank interval leave a 100/128 ≈ 0.78° bracket at
            // the default 100°. Returning its midpoint keeps the error within about 0.39°.
            for (int i = 0; i < 7; ++i)
            {
                double mid = (low + high) / 2;
                // A predicted range beyond the aim point (target range minus terminalRange) is
                // taken as needing more bank, so the lower bound rises; otherwise the upper bound
                // falls.
                if (EntryRangePredictor.Predict(prediction, mid, densityAtAltitude) > range - terminalRange) low = mid; else high = mid;
            }
            return (float)((low + high) / 2);
        }

        /// <summary>
        /// Returns the signed angle, about the velocity, from the lift-up direction to the
        /// projected balance axis. Zero means the axis points up and positive follows the
        /// right-hand rule about velocity; below 10 m/s it returns 0.
        /// </summary>
        public float CurrentBank()
        {
            if (vessel == null || vessel.srfSpeed < 10) return 0;
            Vector3 velocity = vessel.srf_velocity, up = ((Vector3)(vessel.CoMD - vessel.mainBody.position)).normalized;
            Vector3 liftUp = Vector3.ProjectOnPlane(up, velocity).normalized;
            return Vector3.SignedAngle(liftUp, Vector3.ProjectOnPlane(part.transform.TransformDirection(balanceAxis), velocity), velocity);
        }

        /// <summary>
        /// Computes the bank for the current state from scratch and writes bankSign and
        /// bankMagnitude, which FixedUpdate keeps using. The side comes from the target's position
        /// relative to the crossrange axis velocity × liftUp; the magnitude comes from SolveBank
        /// with the entry mass.
        /// </summary>
        public float PreBank()
        {
            if (vessel == null || vessel.srfSpeed < 10) return 0;
            Vector3 velocity = vessel.srf_velocity, up = (vessel.CoMD - vessel.mainBody.position).normalized;
            Vector3 velocityNormal = velocity.normalized, liftUp = Vector3.ProjectOnPlane(up, velocity).normalized;
            Vector3 crossrange = Vector3.Cross(velocityNormal, liftUp).normalized;
            Vector3d target = vessel.mainBody.GetWorldSurfacePosition(targetLatitude, targetLongitude, 0);
            Vector3 targetUp = (Vector3)(target - vessel.mainBody.position).normalized;
            // Great-circle distance to the target: radius times the angle between the two radial
            // directions. The dot product is clamped to [-1, 1] so rounding cannot make Acos
            // return NaN.
            double error = vessel.mainBody.Radius * System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, Vector3.Dot(up, targetUp))));
            // Bank toward the side of the velocity plane the target lies on.
            bankSign = Vector3.Dot(Vector3.ProjectOnPlane(targetUp, up).normalized, crossrange) >= 0 ? 1 : -1;
            bankMagnitude = SolveBank(PredictionState(EntryMass()), error);
            return bankSign * bankMagnitude;
        }

        /// <summary>
        /// Uses the full current vessel mass, unlike SetNominalTarget, which passes the entry mass.
        /// </summary>
        public double PredictRange(double bank) { return PredictRange(bank, vessel.GetTotalMass() * 1000d); }

        private double PredictRange(double bank, double mass)
        {
            return EntryRangePredictor.Predict(PredictionState(mass), bank, densityAtAltitude);
        }

        /// <summary>
        /// Reads the body stored in predictionBody, so that field must be set before this runs or
        /// the delegate is called.
        /// </summary>
        private double DensityAtAltitude(double altitude)
        {
            return predictionBody.GetDensity(predictionBody.GetPressure(altitude), predictionBody.GetTemperature(altitude));
        }

        /// <summary>
        /// Cached once so each prediction reuses the same delegate instead of allocating one per
        /// call.
        /// </summary>
        private System.Func<double, double> densityAtAltitude;
        private CelestialBody predictionBody;

        private EntryRangeState PredictionState(double mass)
        {
            var body = vessel.mainBody;
            // Stored before any prediction runs, so density lookups use the current body even
            // after a change of sphere of influence.
            predictionBody = body;
            if (densityAtAltitude == null) densityAtAltitude = DensityAtAltitude;
            Vector3d outward = (vessel.CoMD - body.position).normalized;
            // Flight-path angle from the radial part of the velocity. Clamping to ±0.99 caps it at
            // about ±81.9°.
            double gamma = System.Math.Asin(System.Math.Max(-0.99, System.Math.Min(0.99, Vector3d.Dot(vessel.srf_velocity.normalized, outward))));
            // Mass of the remaining entry balance masses in kg, passed separately so the predictor
            // can model their release.
            double ballast = 0;
            foreach (var p in vessel.parts)
                if (Is(p, "MSL.EBMD")) ballast += (p.mass + p.GetResourceMass()) * 1000d;
            return new EntryRangeState { Radius = body.Radius, GravityParameter = body.gravParameter,
                AtmosphereDepth = body.atmosphereDepth, Altitude = vessel.altitude, Speed = vessel.srfSpeed,
                Gamma = gamma, Mass = mass, Ballast = ballast, ReferenceArea = referenceArea,
                Cd = estimatedCd, LiftDrag = measuredLiftDrag, AutoRelease = autoEntryMassRelease,
                ReleaseSpeed = entryMassReleaseSpeed, HeadingSpeed = headingAlignmentSpeed };
        }

        private void FindChute()
        {
            chutePartCount = vessel != null ? vessel.parts.Count : -1;
            // The chute part comes from MSL.Modules.ChutePart; both lookups give null when no
            // chute part or module is found.
            var cp = MSL.Modules.ChutePart(part);
            chuteModule = MSL.Modules.Named(cp, "RealChuteModule");
            chuteDeployed = chuteModule != null ? chuteModule.GetType().GetField("oneWasDeployed") : null;
            // Fallback: the add-on's own parachute module on the same part.
            fallbackChute = cp != null ? cp.FindModuleImplementing<ModuleMSLParachute>() : null;
        }

        /// <summary>Poll the panel states that drive the GUI event-set toggles.</summary>
        private void Update()
        {
            // Runs every frame to feed the panel visibility flags; guidance logic lives in
            // FixedUpdate.
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            // Re-evaluated lazily here, never in OnStart (node settle race).
            var top = part.FindAttachNode("top");
            // The entry controls show only while a part is attached at the top node and the
            // parachute has not deployed.
            panelEntry = top != null && top.attachedPart != null && !ChuteOut();
            panelEntryMasses = Count("MSL.EBMD") > 0;
            panelCruiseMasses = Count("MSL.CBMD") > 0;
        }

        /// <summary>
        /// Per-physics-tick guidance with a 1 Hz bank replan. Updates target
        /// conditions, the bank command, and the FlyByWire handler's wanted quaternion.
        /// </summary>
        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            // Updated before the enabled check so the telemetry count stays current while guidance
            // is off.
            entryMasses = Count("MSL.EBMD");
            // Detaching on every disabled tick keeps Steer from running after a disable triggered
            // from anywhere.
            if (!guidanceEnabled) { Unhook(); return; }
            // Always-on abort: terminate the instant the main chute deploys,
            // wherever we are in the 1 Hz guidance tick.
            if (ChuteOut())
            {
                DisableGuidance();
                // RCS is switched off after the parachute deploys so the thrusters stop firing.
                vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, false);
                status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_complete_parachute_deployed");
                return;
            }
            var top = part.FindAttachNode("top");
            // With nothing on the top node the entry phase has ended, so guidance shuts off for
            // good rather than pausing.
            if (top == null || top.attachedPart == null) { DisableGuidance(); status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_complete_heat_shield_separated"); return; }
            // Missing control hardware only pauses guidance: Steer is detached but guidanceEnabled
            // stays set, so steering resumes if the hardware returns.
            if (controlPart == null) { status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_no_descent_stage_RCS"); Unhook(); return; }
            if (controlRcs.Count == 0) { status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_no_RCS_module"); Unhook(); return; }
            // Keep every control RCS module enabled.
            for (int i = 0; i < controlRcs.Count; ++i) controlRcs[i].rcsEnabled = true;
            // Steer expresses its command in the reference transform's frame, so that frame must
            // belong to the control part carrying the RCS.
            if (vessel.GetReferenceTransformPart() != controlPart) vessel.SetReferenceTransform(controlPart, true);
            // SAS would fight the steering commands.
            if (vessel.ActionGroups[KSPActionGroup.SAS]) vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
            // Keep RCS armed for the steering commands.
            if (!vessel.ActionGroups[KSPActionGroup.RCS]) vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, true);
            // Steer is attached once per vessel; a vessel change, such as after undocking, first
            // detaches the old one.
            if (hooked != vessel) { Unhook(); hooked = vessel; hooked.OnFlyByWire += Steer; }
            // Below 10 m/s the velocity direction is unreliable, so wanted keeps its last value
            // while Steer stays attached.
            if (vessel.srfSpeed < 10) return;
            Vector3 velocity = ((Vector3)vessel.srf_velocity).normalized, up = ((Vector3)(vessel.CoMD - vessel.mainBody.position)).normalized;
            // Set before DensityAtAltitude is called on the next line, because that method reads
            // this field.
            predictionBody = vessel.mainBody;
            // Dynamic pressure in pascals from density and surface speed, used both to estimate Cd
            // and to test the range-control threshold.
            double q = 0.5 * DensityAtAltitude(vessel.altitude) * vessel.srfSpeed * vessel.srfSpeed;
            // Velocity differentiated each tick. Cd and L/D are EMA-smoothed
            // to damp sample noise before profile prediction.
            if (haveVelocity && !vessel.packed && vessel.dynamicPressurekPa > 0.5
                && vessel.srfSpeed > 1100 && entryMasses > 0)
            {
                double gravity = vessel.mainBody.gravParameter / (vessel.CoMD - vessel.mainBody.position).sqrMagnitude;
                // Adding up × g cancels gravity's -up pull in the measured change of velocity,
                // leaving only aerodynamic acceleration.
                Vector3 acceleration = (Vector3)(vessel.srf_velocity - previousVelocity) / TimeWarp.fixedDeltaTime
                    + up * (float)gravity;
                float dragDeceleration = -Vector3.Dot(acceleration, velocity);
                // Samples with less than 8 m/s² of drag deceleration are skipped as too noisy.
                if (dragDeceleration > 8)
                {
                    // Cd = drag × mass / (q × A), clamped to [0.6, 3.5]. q is floored at 1 Pa to
                    // avoid division by zero.
                    float instantaneousCd = Mathf.Clamp((float)(dragDeceleration * vessel.GetTotalMass() * 1000d / (System.Math.Max(1, q) * referenceArea)),
                        0.6f, 3.5f);
                    // Lift is the part of the aerodynamic acceleration perpendicular to velocity;
                    // its ratio to drag is clamped to [0.04, 0.6].
                    Vector3 lift = Vector3.ProjectOnPlane(acceleration, velocity);
                    float instantaneousLiftDrag = Mathf.Clamp(lift.magnitude / dragDeceleration, 0.04f, 0.6f);
                    // With a 0.02 s physics step alpha is 0.01, a smoothing time constant of about
                    // 2 s.
                    float alpha = Mathf.Clamp01(TimeWarp.fixedDeltaTime / 2);
                    estimatedCd = Mathf.Lerp(estimatedCd, instantaneousCd, alpha);
                    // Lift/drag samples are clamped before the EMA.
                    measuredLiftDrag = Mathf.Lerp(measuredLiftDrag, instantaneousLiftDrag, alpha);
                }
            }
            // Stored on every tick, even when no sample was taken, so the next difference spans
            // only one step.
            previousVelocity = vessel.srf_velocity;
            haveVelocity = true;
            // Lift-up reference direction and the velocity-plane normal.
            Vector3 liftUp = Vector3.ProjectOnPlane(up, velocity).normalized;
            // Velocity × liftUp, the same crossrange axis PreBank uses; a positive dot product
            // with it puts the target on the positive-bank side.
            Vector3 normal = Vector3.Cross(velocity, liftUp).normalized;
            measuredAoA = Vector3.Angle(part.transform.up, velocity);
            measuredBank = Vector3.SignedAngle(liftUp, Vector3.ProjectOnPlane(part.transform.TransformDirection(balanceAxis), velocity), velocity);
            // Cruise-mass auto-release: once the bank has held within 5 degrees
            // of the command with low body rates for 5 s, or below the
            // atmosphere top plus 150 km.
            if (autoCruiseMassRelease && Count("MSL.CBMD") > 0 && Count("MSL.CruiseStage") == 0)
            {
                double now = Planetarium.GetUniversalTime();
                bool settled = Mathf.Abs(Mathf.DeltaAngle(measuredBank, bankCommand)) < 5
                    && part.Rigidbody != null && part.Rigidbody.angularVelocity.magnitude * 57.29578f < 0.5f;
                if (!settled) settledSince = -1; else if (settledSince < 0) settledSince = now;
                // Uses the body's atmosphere depth, capped at 125 km.
                double atmosphereTop = System.Math.Min(125000, vessel.mainBody.atmosphereDepth);
                // Release fires after 5 continuous settled seconds, or at once below 150 km above
                // that capped atmosphere top, whichever comes first.
                if ((settledSince >= 0 && now - settledSince >= 5) || vessel.altitude < atmosphereTop + 150000)
                { JettisonCruiseMasses(); settledSince = -1; }
            }
            Vector3d target = vessel.mainBody.GetWorldSurfacePosition(targetLatitude, targetLongitude, 0);
            Vector3 targetDirection = (Vector3)(target - vessel.mainBody.position).normalized;
            double greatCircle = vessel.mainBody.Radius * System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, Vector3.Dot(up, targetDirection))));
            // Shown in km; the same distance in metres feeds the bisection.
            rangeKm = (float)(greatCircle / 1000);
            // Tangent-plane error, independent of vehicle bank.
            Vector3 targetTangent = Vector3.ProjectOnPlane(targetDirection, up).normalized;
            Vector3 velocityDirection = Vector3.ProjectOnPlane(velocity, up).normalized;
            float headingError = Vector3.SignedAngle(velocityDirection, targetTangent, up);
            // Signed crossrange distance: the great-circle range times the target tangent's
            // component along the velocity-plane normal.
            double crossrangeError = greatCircle * Vector3.Dot(targetTangent, normal);
            if (haveHeadingError)
            {
                float rate = Mathf.DeltaAngle(previousHeadingError, headingError) / TimeWarp.fixedDeltaTime;
                // Smoothing factor equals the physics step, a time constant of about 1 s.
                // DeltaAngle keeps a wrap through ±180° from producing a huge spike.
                headingErrorRate = Mathf.Lerp(headingErrorRate, rate, Mathf.Clamp01(TimeWarp.fixedDeltaTime));
            }
            previousHeadingError = headingError;
            haveHeadingError = true;
            // Replanning runs at most once per second of game time and only above
            // headingAlignmentSpeed; below that speed the heading-alignment law takes over.
            if (Planetarium.GetUniversalTime() >= nextGuidance && vessel.srfSpeed > headingAlignmentSpeed)
            {
                nextGuidance = Planetarium.GetUniversalTime() + 1;
                // The replan uses the full current mass, not EntryMass.
                EntryRangeState prediction = PredictionState(vessel.GetTotalMass() * 1000d);
                bankMagnitude = SolveBank(prediction, greatCircle);
                predictedKm = (float)(EntryRangePredictor.Predict(prediction, bankMagnitude, densityAtAltitude) / 1000);
                // Bank reversal with a speed-dependent deadband, scaled before
                // the first reversal.
                bool firstReversal = bankReversals == 0;
                // Deadband angle in degrees grows with speed squared. For example, at 5,000 m/s it
                // is 0.005 + 5e-9 × 25,000,000 = 0.13°.
                double deadband = reversalDeadbandConst + reversalDeadbandQuad * vessel.srfSpeed * vessel.srfSpeed;
                // Converted to surface distance. On a 600,000 m radius body, 0.13° is about 1,361
                // m, or about 681 m before the first reversal at the default 0.5 scale.
                double reversalDeadband = vessel.mainBody.Radius * deadband * System.Math.PI / 180
                    * (firstReversal ? firstReversalScale : 1f);
                int computedSign = crossrangeError >= 0 ? 1 : -1;
                // The sign flips only when the error lies outside the deadband on the other side.
                // Each flip is counted, which also ends the first-reversal scaling.
                if (System.Math.Abs(crossrangeError) > reversalDeadband && computedSign != bankSign)
                { bankSign = computedSign; ++bankReversals; }
            }

            // Hold at least the minimum bank while the crossrange error grows.
            bool crossrangeGrowing = System.Math.Abs(crossrangeError) > System.Math.Abs(previousCrossrange);
            previousCrossrange = crossrangeError;
            // While the crossrange error is growing, the bank magnitude is held at least at
            // minimumBankGrowing (15° by default).
            float longitudeBank = bankSign * (crossrangeGrowing ? Mathf.Max(bankMagnitude, minimumBankGrowing) : bankMagnitude);
            status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_range_control_RCS");
            // Range control starts once drag deceleration reaches the threshold.
            if (!rangeControl)
            {
                // Drag deceleration in m/s² from the current q and Cd estimate. For example, at q
                // = 500 Pa, area 15.904 m², Cd 1.6 and 3,000 kg it is about 4.2 m/s², enough to
                // latch range control.
                double drag = q * referenceArea * estimatedCd / (vessel.GetTotalMass() * 1000d);
                if (drag >= rangeControlDrag) rangeControl = true;
                else status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_entry_attitude_pre_bank_RCS");
            }
            if (vessel.srfSpeed <= headingAlignmentSpeed)
            {
                // Final phase: bank tracks only the great-circle heading, with a
                // rate lead on the heading error.
                longitudeBank = Mathf.Clamp(-headingAlignmentGain * (headingError + headingAlignmentLead * headingErrorRate), -headingAlignmentMaxBank, headingAlignmentMaxBank);
                status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_heading_alignment_RCS");
            }
            // Manual bank overrides every automatic law and also bypasses the bankCommandStep
            // filter below.
            if (manualBank) { longitudeBank = manualBankAngle; status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_manual_bank_RCS"); }
            // Release the entry balance masses below the release speed once the
            // cruise masses are gone.
            if (autoEntryMassRelease && entryMasses > 0 && Count("MSL.CBMD") == 0 && vessel.srfSpeed < entryMassReleaseSpeed)
                JettisonEntryMasses();
            // Manual input and bank changes of at least bankCommandStep update
            // the held command.
            if (manualBank || Mathf.Abs(longitudeBank - heldBank) >= bankCommandStep) heldBank = longitudeBank;
            // Slew at a realistic rate instead of snapping the command.
            bankCommand = Mathf.MoveTowards(bankCommand, heldBank, bankSlewRate * TimeWarp.fixedDeltaTime);
            // Trim angle of attack applies only while entry masses remain and the cruise masses
            // are gone; otherwise the part is aimed straight along the velocity.
            float aoa = entryMasses > 0 && Count("MSL.CBMD") == 0 ? trimAoA : 0f;
            Vector3 bank = Quaternion.AngleAxis(bankCommand, velocity) * liftUp;
            // Tilts the wanted forward axis away from the banked lift direction by the angle of
            // attack.
            Vector3 wantedForward = velocity * Mathf.Cos(aoa * Mathf.Deg2Rad) - bank * Mathf.Sin(aoa * Mathf.Deg2Rad);
            // Smallest rotation that points the part's up axis along wantedForward, applied to the
            // current attitude.
            Quaternion attitude = Quaternion.FromToRotation(part.transform.up, wantedForward) * part.transform.rotation;
            Vector3 restoring = Vector3.ProjectOnPlane(attitude * balanceAxis, wantedForward).normalized;
            Vector3 wantedRestoring = Vector3.ProjectOnPlane(bank, wantedForward).normalized;
            // Adds a roll about wantedForward that lines up the projected balance axis with the
            // bank direction, giving the full target attitude for Steer.
            wanted = Quaternion.AngleAxis(Vector3.SignedAngle(restoring, wantedRestoring, wantedForward), wantedForward) * attitude;
        }

        // Scratch fields backing the GUI toggles' visibility conditions. Never
        // persisted; recomputed each Update.
        [System.NonSerialized] public bool panelEntry;
        [System.NonSerialized] public bool panelCruiseMasses;
        [System.NonSerialized] public bool panelEntryMasses;

        /// <summary>
        /// Compute and apply the pitch/roll/yaw command for the current
        /// dynamic pressure and target attitude. Zeroes the command outside the
        /// atmosphere under time warp and when settled.
        /// </summary>
        /// <param name="state">Raw KSP flight control state to overwrite.</param>
        private void Steer(FlightCtrlState state)
        {
            // Called by the vessel's fly-by-wire every physics step; returns without touching the
            // inputs when guidance is off or the control part or rigidbody is missing.
            if (!guidanceEnabled || controlPart == null || part.Rigidbody == null) return;
            Quaternion error = wanted * Quaternion.Inverse(part.transform.rotation);
            float angle; Vector3 axis; error.ToAngleAxis(out angle, out axis);
            // ToAngleAxis gives 0 to 360°, so angles above 180° become the shorter negative
            // rotation. An identity error gives a NaN axis, which is zeroed.
            if (angle > 180) angle -= 360; if (float.IsNaN(axis.x)) axis = Vector3.zero;
            // The rotation vector (axis × angle) in degrees and the body rate in deg/s share
            // units, so they can be compared and combined directly.
            Vector3 bodyRate = part.Rigidbody.angularVelocity * Mathf.Rad2Deg; Vector3 desired = axis * angle;
            bool aero = vessel.dynamicPressurekPa > aeroControlQ;
            // Above aeroControlQ steer only about the spin axis and damp the
            // other body rates outside a deadband.
            Vector3 spin = part.transform.up;
            Vector3 aeroDamping = Vector3.zero;
            if (aero)
            {
                Vector3 offAxisRate = Vector3.ProjectOnPlane(bodyRate, spin);
                // Only the excess beyond the deadband is opposed. For example, a 3 deg/s off-axis
                // rate with a 1.5 deg/s deadband gives 1.5 deg/s of damping against it.
                if (offAxisRate.magnitude > dampRateDeadband) aeroDamping = -offAxisRate * (1 - dampRateDeadband / offAxisRate.magnitude);
                // Attitude error and body rate are reduced to their components about the spin
                // axis.
                desired = spin * Vector3.Dot(desired, spin);
                bodyRate = spin * Vector3.Dot(bodyRate, spin);
            }
            angle = desired.magnitude; axis = angle > 1e-4f ? desired / angle : Vector3.zero;
            // Outside the atmosphere under time warp no input is written.
            if (!aero && TimeWarp.CurrentRate > 1.01f && vessel.altitude > vessel.mainBody.atmosphereDepth) { commandMagnitude = 0; return; }
            if (angle >= attitudeDeadband) steeringActive = true;
            else if (angle < attitudeSettle) steeringActive = false;
            if (!steeringActive && bodyRate.magnitude < rateDeadband && aeroDamping == Vector3.zero) { commandMagnitude = 0; return; }
            // Rate from which rcsAngularAccel can stop the vehicle within the remaining angle,
            // with a 0.8 margin. For example, 10° gives √20 × 0.8 ≈ 3.58 deg/s, below 0.7 × 10 = 7
            // and below maxBodyRate 10, so 3.58 deg/s is commanded.
            float brakingRate = Mathf.Sqrt(2 * rcsAngularAccel * angle) * 0.8f; // braking-limited rate with margin
            Vector3 commanded = !steeringActive ? Vector3.zero : axis * Mathf.Min(maxBodyRate, Mathf.Min(angle * 0.7f, brakingRate));
            // Command the rate error so RCS also damps the body rates.
            Vector3 commandedRate = commanded - bodyRate + aeroDamping;
            // Small rate errors are dropped, leaving only the off-axis damping, so the thrusters
            // do not chatter.
            if (commandedRate.magnitude < rateDeadband) commandedRate = aeroDamping;
            // The world-frame rate error is negated and rotated into the control part's reference
            // frame; its x, y and z components become pitch, roll and yaw.
            Vector3 command = -(Quaternion.Inverse(vessel.ReferenceTransform.rotation) * commandedRate);
            // Telemetry only; each axis is clamped to [-1, 1] separately on the next line.
            commandMagnitude = Mathf.Min(1, command.magnitude);
            state.pitch = Mathf.Clamp(command.x, -1, 1); state.roll = Mathf.Clamp(command.y, -1, 1); state.yaw = Mathf.Clamp(command.z, -1, 1);
        }

        /// <summary>Unhook FlyByWire glue, null our cached vessel ref.</summary>
        private void Unhook() { if (hooked != null) hooked.OnFlyByWire -= Steer; hooked = null; }
        /// <summary>OnDestroy hook: unhook the FBW delegate.</summary>
        private void OnDestroy() {
            // Removes the subscriptions added in OnStart so no event calls back into a destroyed
            // module.
            GameEvents.onVesselWasModified.Remove(InvalidateTopology);
            GameEvents.onVesselGoOffRails.Remove(InvalidateTopology);
            Unhook();
        }
    }
}
