/*
 * Flies an automatic powered descent through a persisted phase string: OFF, ARMED, POWERED,
 * SKYCRANE, FLYAWAY and DONE. Arming waits for separation from the backshell part and then ignites
 * the engines. After that, FixedUpdate calls Fly every physics step. Fly computes a wanted
 * acceleration from vertical-rate and lateral-velocity loops, and turns it into a throttle and an
 * attitude command that it writes to the overrides on ModuleMSLDescentControl. Through
 * ModuleMSLBridle it starts lowering the rover, watches tension and payout, and cuts the line.
 * Releasing the overrides hands control back.
 */
using System;
using UnityEngine;

namespace MSLSkyCrane
{
    public class ModuleMSLPoweredDescent : PartModule
    {
        static string Text(string key)
        {
            return MSL.Localization.Text.Get(key);
        }

        [KSPField]
        public float skyCraneAgl = 21f;
        [KSPField]
        public float skyCraneSpeed = 0.75f;
        [KSPField]
        public float brakingAccel = 1.6f;
        [KSPField]
        public float divertSpeed = 18f;
        [KSPField]
        public float divertTime = 12f;
        [KSPField]
        public float maxTilt = 18f;
        [KSPField]
        public float axisSlewRate = 12f;
        [KSPField]
        public float flyawayDistance = 650f;
        [KSPField]
        public float flyawayThrottle = 0.6f;
        [KSPField]
        public float ignitionDelay = 1f;
        [KSPField]
        public string backshellPart = "MSL.Backshell";
        [KSPField]
        public string roverModule = "ModuleCuriosityRig";

        /// <summary>
        /// Persisted, so a saved flight resumes in the same phase. OnStart turns a reloaded
        /// SKYCRANE into FLYAWAY.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string phase = "OFF";
        /// <summary>
        /// Universal time of the last Enter. Fly measures every phase timer from it.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double phaseUT = -1;

        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "#MSL_SkyCrane_UI_Landing_status", groupName = "mslSkyCrane", groupDisplayName = "#MSL_SkyCrane_UI_grp_SkyCrane")]
        public string status = "";

        const string Group = "mslSkyCrane";
        const string GroupName = "#MSL_SkyCrane_UI_grp_SkyCrane";
        ModuleMSLDescentControl ctl;
        ModuleMSLBridle bridle;

        Part rover;
        /// <summary>
        /// Integral of the vertical-rate error, clamped to ±5 in Fly.
        /// </summary>
        double vzInt;
        /// <summary>
        /// Tension seen by the vertical loop, low-pass filtered so a jerk on the line is not fed
        /// straight into thrust.
        /// </summary>
        double tensionF;
        Vector3 attInt;
        /// <summary>
        /// The thrust axis being steered, turned toward the commanded acceleration at no more than
        /// axisSlewRate degrees per second.
        /// </summary>
        Vector3 dirSlew;
        Vector3 divertDir;
        bool rigDeployed;
        /// <summary>
        /// Each of these is -1 while unset. Fly and FixedUpdate test for that with &lt; 0.
        /// </summary>
        double sepUT = -1, touchdownUT = -1, slackSince = -1, cutUT = -1;
        /// <summary>
        /// Cached result of AxialFactor; -1 means it has not been computed yet.
        /// </summary>
        float axial = -1;

        /// <summary>
        /// True in the phases where Fly drives the engines. ArmAutoLanding refuses to re-arm during
        /// them.
        /// </summary>
        bool Flying
        {
            get { return phase == "POWERED" || phase == "SKYCRANE" || phase == "FLYAWAY"; }
        }

        public override void OnStart(PartModule.StartState state)
        {
            base.OnStart(state);
            ctl = part.FindModuleImplementing<ModuleMSLDescentControl>();
            bridle = part.FindModuleImplementing<ModuleMSLBridle>();
            if (!HighLogic.LoadedSceneIsFlight) return;
            // Loaded mid-lowering: the lowering is not resumed, the flyaway starts.
            if (phase == "SKYCRANE") Enter("FLYAWAY");
            UpdateUi();
        }

        /// <summary>
        /// Shows Arm only when idle and Cancel only when active, then sets the localized status
        /// text for the current phase.
        /// </summary>
        void UpdateUi()
        {
            bool off = phase == "OFF" || phase == "DONE";
            Events["ArmAutoLanding"].guiActive = off;
            Events["CancelAutoLanding"].guiActive = !off;
            Fields["status"].guiActive = !off;
            if (HighLogic.LoadedSceneIsFlight) MonoUtilities.RefreshPartContextWindow(part);
            switch (phase)
            {
                case "ARMED":
                    status = Text("#MSL_SkyCrane_UI_auto_armed");
                    break;
                case "POWERED":
                    status = Text("#MSL_SkyCrane_UI_auto_powered");
                    break;
                case "SKYCRANE":
                    status = Text("#MSL_SkyCrane_UI_auto_sky_crane");
                    break;
                case "FLYAWAY":
                    status = Text("#MSL_SkyCrane_UI_auto_flyaway");
                    break;
                case "DONE":
                    status = Text("#MSL_SkyCrane_UI_auto_done");
                    break;
                default:
                    status = Text("#MSL_SkyCrane_UI_Off");
                    break;
            }
        }

        /// <summary>
        /// vzInt survives the change into SKYCRANE, so the rate hold carries on without a step at
        /// capture. Every phase change clears the attitude integral.
        /// </summary>
        void Enter(string p)
        {
            phase = p;
            phaseUT = Planetarium.GetUniversalTime();
            if (p != "SKYCRANE") vzInt = 0;
            attInt = Vector3.zero;
            UpdateUi();
            Log("{0}: agl {1:F1} m, v={2:F2} m/s", p,
                vessel != null ? vessel.radarAltitude : 0.0, vessel != null ? vessel.srfSpeed : 0.0);
        }

        static void Log(string fmt, params object[] a)
        {
            UnityEngine.Debug.Log("[MSLSkyCrane] auto landing " +
                string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, a));
        }

        [KSPEvent(guiActive = true, guiName = "#MSL_SkyCrane_UI_Arm_auto_landing", groupName = Group, groupDisplayName = GroupName)]
        public void ArmAutoLanding()
        {
            // Arming needs the descent-control and bridle modules, and is ignored while already
            // flying.
            if (!HighLogic.LoadedSceneIsFlight || ctl == null || bridle == null || Flying) return;
            // Clears the separation time so the ignition delay counts from a fresh separation.
            sepUT = -1;
            Enter("ARMED");
        }

        // So the descent can be bound to a key.
        [KSPAction("#MSL_SkyCrane_UI_Arm_auto_landing")]
        public void ArmAction(KSPActionParam p)
        {
            ArmAutoLanding();
        }

        [KSPEvent(guiActive = false, guiName = "#MSL_SkyCrane_UI_Cancel_auto_landing", groupName = Group, groupDisplayName = GroupName)]
        public void CancelAutoLanding()
        {
            // Hands the controls back but leaves the engines running.
            Release();
            phase = "OFF";
            UpdateUi();
        }

        void Release()
        {
            if (ctl == null) return;
            ctl.overrideThrottle = null;
            ctl.overrideCommand = null;
        }

        bool HasBackshell()
        {
            foreach (Part p in vessel.parts)
                if (p.partInfo != null && p.partInfo.name == backshellPart) return true;
            return false;
        }

        Vessel Backshell()
        {
            // The aeroshell keeps flying a while after separating, so it is
            // found by where it is now: the nearest loaded vessel carrying it.
            Vessel best = null;
            // Backshells farther than 2000 m are ignored, and then Backshell returns null.
            double bestD = 2000;
            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == vessel) continue;
                foreach (Part p in v.parts)
                {
                    if (p.partInfo == null || p.partInfo.name != backshellPart) continue;
                    double d = Vector3d.Distance(v.CoMD, vessel.CoMD);
                    if (d < bestD) { bestD = d; best = v; }
                    // One backshell part is enough to rate a vessel.
                    break;
                }
            }
            return best;
        }

        Part FindRover()
        {
            // The bridle's own rover comes first, then whatever sits on the bottom node, then the
            // first child carrying roverModule.
            if (bridle != null && bridle.rover != null) return bridle.rover;
            AttachNode bottom = part.FindAttachNode("bottom");
            if (bottom != null && bottom.attachedPart != null) return bottom.attachedPart;
            foreach (Part p in part.children)
                if (MSL.Modules.Named(p, roverModule) != null) return p;
            return null;
        }

        float MaxThrust()
        {
            float sum = 0;
            foreach (ModuleEngines e in ctl.engines)
                if (e != null) sum += e.maxThrust;
            return sum;
        }

        float MinThrust()
        {
            float sum = 0;
            foreach (ModuleEngines e in ctl.engines)
                if (e != null) sum += e.minThrust;
            return sum;
        }

        float FinalThrust()
        {
            float sum = 0;
            foreach (ModuleEngines e in ctl.engines)
                if (e != null) sum += e.finalThrust;
            return sum;
        }

        // How much of one engine's thrust points straight down the stack, so
        // the control demand can be spread over the cluster.
        float AxialFactor()
        {
            if (axial > 0) return axial;
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (ModuleEngines e in ctl.engines)
            {
                if (e == null) continue;
                foreach (Transform t in e.thrustTransforms) { sum += -t.forward; n++; }
            }
            // Average thrust direction dotted with the stack axis. Nozzles canted 20° give about
            // 0.94, so rated thrust is scaled down to what acts along the stack.
            axial = n > 0 ? Vector3.Dot(sum / n, part.transform.up) : 1;
            // A result near zero or negative would inflate the throttle demand in Fly, so it falls
            // back to 1.
            if (axial <= 0.1f) axial = 1;
            return axial;
        }

        // The whole cluster lights before the descent starts.
        void Ignite()
        {
            foreach (ModuleEngines e in ctl.engines)
                if (e != null && !e.EngineIgnited) e.Activate();
            // A fixed throttle until the first Fly step replaces it.
            ctl.overrideThrottle = 0.6f;
            rover = FindRover();
            // The translation is away from the aeroshell.
            divertDir = AwayFrom(Backshell());
            dirSlew = part.transform.up;
            rigDeployed = false;
            touchdownUT = slackSince = cutUT = -1;
            tensionF = 0;
            Enter("POWERED");
        }

        Vector3 Up()
        {
            return (vessel.CoMD - vessel.mainBody.position).normalized;
        }

        // Horizontally away from the other vessel; failing that, along the
        // horizontal velocity, and a fixed horizontal direction last of all.
        Vector3 AwayFrom(Vessel other)
        {
            Vector3 up = Up();
            Vector3 flat = Vector3.ProjectOnPlane((Vector3)vessel.srf_velocity, up);
            Vector3 d = other != null && other != vessel
                ? Vector3.ProjectOnPlane((Vector3)(vessel.CoMD - other.CoMD), up)
                : Vector3.zero;
            // The offset from the other vessel counts only beyond 1 m, and the velocity only above
            // 1 m/s. Below both, the cross product of up and world forward gives a horizontal
            // fallback.
            Vector3 a = d.magnitude > 1f ? d : flat.magnitude > 1f ? flat : Vector3.Cross(up, Vector3.forward);
            return a.normalized;
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || ctl == null) return;
            if (phase == "OFF" || phase == "DONE") return;
            // A packed vessel is not driven from here.
            if (vessel.packed) return;
            double now = Planetarium.GetUniversalTime();

            if (phase == "ARMED")
            {
                // While the backshell part is still on this vessel, or the vessel is down, the
                // separation timer stays reset.
                if (HasBackshell() || vessel.LandedOrSplashed) { sepUT = -1; return; }
                if (sepUT < 0) sepUT = now;
                // With ignitionDelay 1, ignition comes on the first step at least one second after
                // the backshell is gone.
                if (now - sepUT >= ignitionDelay) Ignite();
                return;
            }

            // With no engines left, the overrides are released and the landing ends.
            if (ctl.engines.Count == 0) { Release(); Enter("DONE"); return; }
            // These steering values are not persisted, so after a reload they are rebuilt here. In
            // FLYAWAY the divert points away from the rover's vessel.
            if (dirSlew == Vector3.zero) dirSlew = part.transform.up;
            if (rover == null) rover = FindRover();
            if (divertDir == Vector3.zero)
                divertDir = AwayFrom(phase == "FLYAWAY" ? (rover != null ? rover.vessel : null) : Backshell());
            Fly(now);
        }

        void Fly(double now)
        {
            Vessel v = vessel;
            Vector3 up = Up();
            Vector3 vel = (Vector3)v.srf_velocity;
            double agl = v.radarAltitude;
            double vz = Vector3.Dot(vel, up);
            Vector3 flatVel = Vector3.ProjectOnPlane(vel, up);
            // Local gravity from mu / r², measured at the centre of mass.
            double g = v.mainBody.gravParameter / (v.CoMD - v.mainBody.position).sqrMagnitude;
            double mass = v.GetTotalMass();
            double tension = bridle != null ? bridle.tension : 0;
            bool lowering = bridle != null && bridle.lowering;

            double phaseT = now - phaseUT;

            // The descent speed to hold: a braking profile down to the sky
            // crane height, the slow lowering speed under the sky crane, and
            // a short climb after the cut.
            float dt0 = TimeWarp.fixedDeltaTime;
            double vzCmd;
            // Example: agl 101, skyCraneAgl 21, brakingAccel 1.6 gives sqrt(2·1.6·80) = 16, so
            // vzCmd = -(0.75 + 16) = -16.75 m/s. It is never faster than -60, and it reaches -0.75
            // at the sky crane height.
            if (phase == "FLYAWAY") vzCmd = phaseT < 6 ? 6 : 0;
            else if (phase == "SKYCRANE") vzCmd = -skyCraneSpeed;
            else vzCmd = -Math.Min(60, skyCraneSpeed + Math.Sqrt(Math.Max(0, 2 * brakingAccel * (agl - skyCraneAgl))));

            Vector3 divert = Vector3.zero;
            // The divert only applies during the first divertTime seconds of POWERED. After that
            // the lateral loop holds still.
            if (phase == "POWERED" && phaseT < divertTime) divert = divertDir * divertSpeed;
            if (phase == "FLYAWAY") divert = divertDir * 30f;

            // Vertical: gravity plus a rate hold, plus the tension of the
            // load while it is being lowered.
            vzInt += (vzCmd - vz) * dt0;
            vzInt = Math.Max(-5, Math.Min(5, vzInt));
            // Gravity is fed forward, and a PI loop on vertical rate adds 1.2 per m/s of error
            // plus 0.8 times the integral.
            double accZ = g + 1.2 * (vzCmd - vz) + 0.8 * vzInt;
            if (lowering && rover != null)
            {
                double rigMax = 1.2 * rover.mass * g;
                // First-order filter with a 0.6 s time constant. Tension is capped at 1.2 times
                // the rover's weight before filtering.
                tensionF += (Math.Min(tension, rigMax) - tensionF) * Math.Min(1, dt0 / 0.6);
                accZ += tensionF / mass;
            }
            else tensionF = 0;
            // The floor of a quarter g keeps the thrust vector defined and pointing upward.
            accZ = Math.Max(accZ, 0.25 * g);

            // Lateral: spend the rocket tilt on the divert or on holding
            // still, whichever the phase wants.
            Vector3 accH = (divert - flatVel) * 0.35f;
            // In FLYAWAY the tilt limit ramps at 10° per second up to 30°, so the craft climbs
            // before leaning away.
            float tiltMax = phase == "FLYAWAY" ? Mathf.Clamp(10f * (float)phaseT, 0, 30) : maxTilt;
            // Lateral acceleration is capped at vertical acceleration times tan(tilt). At accZ 3.7
            // and 18°, that cap is about 1.2.
            float hMax = (float)(Math.Max(accZ, 0.1) * Math.Tan(tiltMax * Math.PI / 180));
            if (accH.magnitude > hMax) accH = accH.normalized * hMax;

            Vector3 accCmd = up * (float)accZ + accH;
            dirSlew = Vector3.RotateTowards(dirSlew, accCmd.normalized, axisSlewRate * Mathf.Deg2Rad * dt0, 0).normalized;

            // Throttle: the demand over the axial projection of the cluster.
            float axialF = AxialFactor();
            float maxThr = MaxThrust() * axialF;
            float minThr = MinThrust() * axialF;
            float cos = Vector3.Dot(dirSlew, part.transform.up);
            // Required thrust is divided by the cosine between the slewed axis and the part axis.
            // The cosine is floored at 0.5, so a large mismatch at most doubles the demand.
            double need = mass * accCmd.magnitude / Math.Max(0.001, cos > 0.5f ? cos : 0.5f);
            // Maps the demand linearly between the cluster's minimum and maximum axial thrust,
            // clamped to 0..1.
            float throttle = Mathf.Clamp01((float)((need - minThr) / Math.Max(0.001, maxThr - minThr)));
            if (phase == "FLYAWAY") throttle = Mathf.Min(throttle, flyawayThrottle);
            ctl.overrideThrottle = throttle;

            // Attitude: an angle loop with on-rate damping, on a slewing reference.
            float dt = TimeWarp.fixedDeltaTime;
            Vector3 fwd = part.transform.up;
            Vector3 rates = part.Rigidbody != null ? part.Rigidbody.angularVelocity : Vector3.zero;
            Vector3 err = Vector3.Cross(fwd, dirSlew);
            attInt += err * dt;
            if (attInt.magnitude > 0.4f) attInt = attInt.normalized * 0.4f;
            // Proportional on the angle error, integral clamped to 0.4, and damping on the
            // measured angular rate.
            Vector3 want = err * 6f + attInt * 3f - rates * 3;
            // The gains are scaled by the part's size, the thrust and the mass.
            float r = part.rescaleFactor, r2 = r * r;
            // The size, thrust and mass factors are each clamped, so the overall gain scale stays
            // bounded whatever the craft.
            want *= Mathf.Clamp(10f * r2 / Mathf.Max(r2, FinalThrust()), 0.25f, 2f)
                  * Mathf.Clamp((float)mass / (2f * r2), 0.35f, 1f) * r;
            // Rotates the world-frame demand into the vessel's reference frame and negates it
            // before it is passed to ctl.
            Vector3 local = -(Quaternion.Inverse(v.ReferenceTransform.rotation) * want);
            // The command is kept within the unit range.
            if (local.magnitude > 1f) local.Normalize();
            ctl.overrideCommand = local;

            // Phase transitions.
            if (phase == "POWERED")
            {
                // Capture needs the sky crane height (within half a rescale unit), the lowering
                // speed within 0.35 m/s, and under 1 m/s of drift.
                bool capture = agl <= skyCraneAgl + 0.5 * r && Math.Abs(vz + skyCraneSpeed) < 0.35
                              && flatVel.magnitude < 1;
                // A fallback when the exact capture window is missed: after a
                // long descent, near the sky crane height and nearly still.
                bool net = phaseT > 90 && agl <= skyCraneAgl + 3 * r && Math.Abs(vz) < 2
                           && flatVel.magnitude < 2f;
                // Without a bridle, neither test can move the phase on, and the descent stays in
                // POWERED.
                if (capture || net)
                {
                    if (bridle != null)
                    {
                        bridle.StartLowering();
                        if (bridle.rover != null) rover = bridle.rover;
                        Enter("SKYCRANE");
                    }
                }
                return;
            }

            if (phase == "SKYCRANE")
            {
                double payout = bridle != null ? bridle.payout : 0;
                // Mobility deploys once, after more than one rescale unit of line has paid out.
                if (!rigDeployed && payout > 1 * r && rover != null)
                {
                    rigDeployed = true;                   // mobility deployed once the line has paid out
                    PartModule rig = MSL.Modules.Named(rover, roverModule);
                    if (rig != null && rig.Events["DeployMobility"] != null)
                        rig.Events["DeployMobility"].Invoke();
                }
                Vessel rv = rover != null ? rover.vessel : null;
                if (rv != null && rv != v)
                {
                    // The rover counts as down when landed or within 0.95 of a rescale unit of the
                    // ground.
                    bool down = rv.Landed || rv.radarAltitude < 0.95 * r;
                    if (down && touchdownUT < 0) { touchdownUT = now; Log("rover touchdown: v={0:F2} m/s", rv.srfSpeed); }
                    // Cut once it has been down and the line sits slack, or
                    // after a spell either way if that reading never settles.
                    if (touchdownUT >= 0)
                    {
                        // Slack means tension below 0.3 of the rover's weight. The cut needs 0.3 s
                        // of continuous slack, or 6 s after touchdown in any case.
                        if (tension < 0.3 * rover.mass * g) { if (slackSince < 0) slackSince = now; }
                        else slackSince = -1;
                        if ((slackSince >= 0 && now - slackSince >= 0.3) || now - touchdownUT > 6)
                        { Cut(now); return; }
                    }
                }
                // The line is also cut if the bridle is gone, has stopped lowering, or the
                // lowering has lasted over 40 s.
                if (bridle == null || !bridle.lowering || phaseT > 40) Cut(now);
                return;
            }

            // FLYAWAY: climb and fly off until far enough from the rover,
            // landed, or out of time.
            if (cutUT < 0) cutUT = now;
            // Without a rover vessel, distance is estimated as 30 m per second of flyaway.
            double dist = rover != null && rover.vessel != null ? Vector3d.Distance(v.CoMD, rover.vessel.CoMD) : phaseT * 30;
            if (dist >= flyawayDistance
                || (v.Landed && phaseT > 3)
                || (phaseT > 60))
            {
                // Shuts every lit engine, frees the overrides, and ends the landing.
                foreach (ModuleEngines e in ctl.engines) if (e != null && e.EngineIgnited) e.Shutdown();
                Release();
                Log("flyaway end: {0:F0} m from the rover, agl {1:F0} m", dist, agl);
                Enter("DONE");
            }
        }

        /// <summary>
        /// Cuts the bridle only if it is not already cut, then starts the flyaway.
        /// </summary>
        void Cut(double now)
        {
            if (bridle != null && !bridle.cut) bridle.Cut();
            cutUT = now;
            Enter("FLYAWAY");
        }

        // PartModules carry their own tooltip, so it is built here.
        public override string GetInfo()
        {
            return KSP.Localization.Localizer.Format("#MSL_SkyCrane_UI_Auto_landing_info",
                skyCraneAgl.ToString("F0"), skyCraneSpeed.ToString("F2"), flyawayDistance.ToString("F0"));
        }

      }
}
