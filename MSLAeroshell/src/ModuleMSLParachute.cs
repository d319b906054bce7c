// Emergency parachute: a deployable canopy that owns its animations and its drag.
// The canopy opens in place once the nose cap is out of the way.

using System;
using MSL.Localization;
using UnityEngine;

namespace MSLAeroshell
{
    /// <summary>
    /// States run STOWED, then ARMED if it cannot open yet, then PREDEPLOYED, DEPLOYED and finally
    /// CUT. A cut chute never opens again.
    /// </summary>
    public class ModuleMSLParachute : PartModule, IPartMassModifier, IPartCostModifier
    {
        const string Group = "mslChute";
        const string GroupName = "#MSL_Aeroshell_UI_grp_Parachute";

        // The canopy transform, shown only while the chute is out.
        [KSPField] public string canopyName = "MSL_DGB_canopy";

        // The nose cap, hidden once the chute has been fired.
        [KSPField] public string capName = "PCC_Lid";

        // The line-stretch animation, played first.
        [KSPField] public string preDeploymentAnimation = "MSL_DGB_line_stretch";

        // The inflation animation, played after the line stretch.
        [KSPField] public string deploymentAnimation = "MSL_DGB_inflate";

        // The canopy's diameter through its two phases, in metres.
        [KSPField] public float preDeployedDiameter = 3f;
        [KSPField] public float deployedDiameter = 21.35f;

        // Drag coefficient in F = Cd * q * S.
        [KSPField] public float dragCoefficient = 0.624f;

        // Seconds of the line stretch.
        [KSPField] public float preDeploymentSpeed = 1.135f;

        // Seconds of the inflation that follows the line stretch.
        [KSPField] public float deploymentSpeed = 0.635f;

        // Mass of the packed chute, returned as the module mass.
        [KSPField] public float packMass = 0.0575f;

        // Cost, for the same function.
        [KSPField] public float packCost = 27f;

        // Once landed and slower than this, the canopy is cut.
        [KSPField] public float cutSpeed = 0.5f;

        // Only open while descending.
        [KSPField] public bool mustGoDown = true;

        /// <summary>
        /// The state is saved as text and compared by literal everywhere, so a new state name must
        /// match in every comparison.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string chuteState = "STOWED"; // STOWED ARMED PREDEPLOYED DEPLOYED CUT
        /// <summary>
        /// Universal time of firing, or -1 until then. Drag and animation phase both count from it,
        /// so they continue across reloads.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double deployUT = -1d;

        [KSPField(guiActive = true, guiActiveEditor = false,
            guiName = "#MSL_Aeroshell_UI_Drag", guiUnits = " kN",
            guiFormat = "F1", groupName = Group, groupDisplayName = GroupName)]
        public float dragKN;

        [KSPField(guiActive = true, guiActiveEditor = false,
            guiName = "#MSL_Aeroshell_UI_Chute_status",
            groupName = Group, groupDisplayName = GroupName)]
        public string status = "";

        Transform canopy;
        Transform cap;
        Animation[] animators;

        // Whether `deploymentAnimation` has been started, or posed.
        bool inflateStarted;

        // `Deployed` is "still open"; `oneWasDeployed` also counts a cut chute.
        public bool Deployed => chuteState == "PREDEPLOYED" || chuteState == "DEPLOYED";
        public bool oneWasDeployed => Deployed || chuteState == "CUT";

        // ---- Model ----------------------------------------------------------

        static string Text(string key)
        {
            return MSL.Localization.Text.Get(key);
        }

        public override string GetModuleDisplayName()
        {
            return Text("#MSL_Aeroshell_UI_Parachute");
        }

        public override string GetInfo()
        {
            var deployed = deployedDiameter.ToString("F2");
            var cd = dragCoefficient.ToString("F3");
            // Mass is kept in tonnes. The info text shows kilograms, so 0.0575 appears as "57.5".
            var mass = (packMass * 1000f).ToString("F1");
            return KSP.Localization.Localizer.Format(
                "#MSL_Aeroshell_UI_Fallback_parachute_info",
                deployed, cd, mass);
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);

            // While the game is loading the part, hide the canopy on the model.
            if (HighLogic.LoadedScene == GameScenes.LOADING)
            {
                var c = part.FindModelTransform(canopyName);
                if (c != null && c.gameObject.activeSelf)
                    c.gameObject.SetActive(false);
            }
        }

        public override void OnStart(StartState state)
        {
            canopy = part.FindModelTransform(canopyName);
            cap = part.FindModelTransform(capName);
            // Animators are found by the line-stretch clip. The inflation clip only plays on those
            // that also hold it.
            animators = part.FindModelAnimators(preDeploymentAnimation);

            // Outside flight the part always looks stowed, whatever state was saved.
            if (!HighLogic.LoadedSceneIsFlight)
            {
                ShowCanopy(false);
                ShowCap(true);
                status = Text("#MSL_Aeroshell_UI_chute_stowed");
                return;
            }

            // Restore the saved state.
            if (chuteState == "PREDEPLOYED" || chuteState == "DEPLOYED")
            {
                ShowCanopy(true);
                ShowCap(false);
                if (chuteState == "DEPLOYED")
                {
                    PoseInflated();
                }
                else
                {
                    // Resume the line stretch where it was.
                    StartStretch(Planetarium.GetUniversalTime() - deployUT);
                }
            }
            else
            {
                ShowCanopy(false);
                // A cut chute keeps its cap hidden.
                ShowCap(chuteState != "CUT");
            }

            UpdateStatus();
        }

        void ShowCanopy(bool on)
        {
            if (canopy != null && canopy.gameObject.activeSelf != on) { canopy.gameObject.SetActive(on); }
        }

        void ShowCap(bool on)
        {
            if (cap != null && cap.gameObject.activeSelf != on) { cap.gameObject.SetActive(on); }
        }

        // ---- Animation ------------------------------------------------------

        // Plays `clip` over `duration` seconds, starting at `normalizedTime`.
        // A duration of 0 holds the clip at that time.
        void Play(string clip, float duration, float normalizedTime)
        {
            if (animators == null) { return; }
            foreach (var animator in animators)
            {
                var state = animator[clip];
                if (state == null) { continue; }
                state.wrapMode = WrapMode.ClampForever;
                // ClampForever holds the last frame once the clip ends.
                state.speed = duration > 0f ? 1f / duration : 0f;
                state.normalizedTime = Mathf.Clamp01(normalizedTime);
                animator.Play(clip);
            }
        }

        void StartStretch(double elapsed)
        {
            // Cleared so that FixedUpdate starts inflation once the line stretch is over.
            inflateStarted = false;
            Play(preDeploymentAnimation, preDeploymentSpeed, (float)(elapsed / preDeploymentSpeed));
        }

        // Holds the canopy at the end of the inflation animation.
        void PoseInflated()
        {
            // Set so that FixedUpdate does not restart inflation from the beginning.
            inflateStarted = true;
            Play(deploymentAnimation, 0f, 1f);
        }

        // ---- Deployment -----------------------------------------------------

        // Inside an atmosphere, not landed, and descending if `mustGoDown`.
        bool CanOpen()
        {
            return vessel != null && vessel.atmDensity > 0d && !vessel.LandedOrSplashed
                   && (!mustGoDown || vessel.verticalSpeed < 0d);
        }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, unfocusedRange = 5f,
            guiName = "#MSL_Aeroshell_UI_Fire_mortar", groupName = Group, groupDisplayName = GroupName)]
        public void Deploy()
        {
            if (!HighLogic.LoadedSceneIsFlight || Deployed || chuteState == "CUT") { return; }

            // If it cannot open now, the chute is armed instead, and FixedUpdate fires it when
            // CanOpen turns true.
            if (!CanOpen())
            {
                chuteState = "ARMED";
                UpdateStatus();
                return;
            }

            chuteState = "PREDEPLOYED";
            deployUT = Planetarium.GetUniversalTime();
            ShowCap(false);
            ShowCanopy(true);
            Aim();
            StartStretch(0d);
            Debug.Log($"[MSLAeroshell] {part.partInfo.title}: mortar fire (fallback parachute), v={vessel.srfSpeed:F1} m/s, alt={vessel.altitude:F0} m");
            UpdateStatus();
        }

        [KSPAction("#MSL_Aeroshell_UI_Fire_mortar")]
        public void DeployAction(KSPActionParam p) { Deploy(); }

        [KSPEvent(guiActive = true, guiActiveUnfocused = true, unfocusedRange = 5f,
            guiName = "#MSL_Aeroshell_UI_Cut_parachute", groupName = Group, groupDisplayName = GroupName)]
        public void Cut()
        {
            // On a chute that is not out, Cut disarms rather than cuts.
            if (chuteState == "STOWED" || chuteState == "ARMED")
            {
                // Disarm.
                chuteState = "STOWED";
                UpdateStatus();
                return;
            }
            if (!Deployed) { return; }

            chuteState = "CUT";
            dragKN = 0f;
            ShowCanopy(false);
            UpdateStatus();
        }

        [KSPAction("#MSL_Aeroshell_UI_Cut_parachute")]
        public void CutAction(KSPActionParam p) { Cut(); }

        // ---- Flight ---------------------------------------------------------

        void UpdateStatus()
        {
            switch (chuteState)
            {
                case "ARMED": status = Text("#MSL_Aeroshell_UI_chute_armed"); break;
                case "PREDEPLOYED": status = Text("#MSL_Aeroshell_UI_chute_line_stretch"); break;
                case "DEPLOYED": status = Text("#MSL_Aeroshell_UI_chute_deployed"); break;
                case "CUT": status = Text("#MSL_Aeroshell_UI_chute_cut"); break;
                default: status = Text("#MSL_Aeroshell_UI_chute_stowed"); break;
            }

            if (!HighLogic.LoadedSceneIsFlight) { return; }

            // Firing is offered only when stowed. An armed chute can still be fired through the
            // action group.
            Events["Deploy"].guiActive = chuteState == "STOWED";
            Events["Cut"].guiActive = chuteState == "ARMED" || Deployed;
            Fields["dragKN"].guiActive = Deployed;
            Fields["status"].guiActive = chuteState != "STOWED";
            MonoUtilities.RefreshPartContextWindow(part);
        }

        // Turns the canopy to face away from the surface velocity.
        void Aim()
        {
            if (canopy == null || vessel == null) { return; }
            var wind = (Vector3)vessel.srf_velocity;
            // Below 0.1 m/s there is no usable direction, so the canopy keeps its last rotation.
            if (wind.sqrMagnitude < 0.01f) { return; }

            var from = -wind.normalized;
            var up = Vector3.ProjectOnPlane(part.transform.forward, from);
            // If forward lies along the airflow, its projection is near zero and LookRotation
            // would have no up, so right is used instead.
            if (up.sqrMagnitude < 1e-4f)
                up = Vector3.ProjectOnPlane(part.transform.right, from);
            canopy.rotation = Quaternion.LookRotation(from, up);
        }

        static double Area(double d) { return Math.PI * d * d / 4d; }

        void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) { return; }

            // An armed chute fires as soon as it can open.
            if (chuteState == "ARMED" && CanOpen()) { Deploy(); }

            // A packed vessel has no physics, so no force is applied and the shown drag is zero.
            if (!Deployed || part.Rigidbody == null || vessel.packed)
            {
                dragKN = 0f;
                return;
            }

            // Measured in universal time, so time warp and reloads advance the opening as well.
            var dt = Planetarium.GetUniversalTime() - deployUT;

            double area;
            if (dt < preDeploymentSpeed)
            {
                // Line stretch: area grows linearly up to the pre-deployed disc.
                area = Area(preDeployedDiameter) * Math.Max(0d, dt) / preDeploymentSpeed;
            }
            else
            {
                // Fraction of inflation done, from 0 to 1. A zero inflation time jumps straight to
                // full size.
                var k = deploymentSpeed > 0f ? Math.Min(1d, (dt - preDeploymentSpeed) / deploymentSpeed) : 1d;
                // Inflation: area grows linearly from the pre-deployed to the full disc.
                area = Area(preDeployedDiameter) + (Area(deployedDiameter) - Area(preDeployedDiameter)) * k;
                if (!inflateStarted)
                {
                    inflateStarted = true;
                    // Starts the clip at the phase matching the elapsed time, so a late step does
                    // not replay it from the start.
                    Play(deploymentAnimation, deploymentSpeed, (float)((dt - preDeploymentSpeed) / deploymentSpeed));
                }
                // At the defaults this happens 1.135 + 0.635 = 1.77 s after firing.
                if (k >= 1d && chuteState == "PREDEPLOYED") { chuteState = "DEPLOYED"; UpdateStatus(); }
            }

            // Follow down to the ground, then let go.
            if (vessel.LandedOrSplashed && vessel.srfSpeed < cutSpeed) { Cut(); return; }

            Aim();

            // F = Cd·q·S, opposing the surface velocity.
            var v = vessel.srf_velocity;
            var speed = v.magnitude;
            // This guard also keeps the division by speed below away from zero.
            if (speed < 0.01 || vessel.atmDensity <= 0d) { dragKN = 0f; return; }

            var q = 0.5d * vessel.atmDensity * speed * speed;
            // Cd·q·S is in newtons, so dividing by 1000 gives kN. For example, density 0.02 and
            // 100 m/s give q = 100 Pa, and at full size 0.624 × 100 × 358 ≈ 22.3 kN.
            var force = dragCoefficient * q * area / 1000d;   // kN

            var at = canopy != null ? canopy.position : part.transform.position;
            // The force is applied at the canopy, not the part centre, so it also turns the part.
            part.Rigidbody.AddForceAtPosition(-(Vector3)(v / speed) * (float)force, at, ForceMode.Force);
            dragKN = (float)force;
        }

        void LateUpdate()
        {
            // Aiming again every rendered frame keeps the canopy pointed between physics steps.
            if (HighLogic.LoadedSceneIsFlight && Deployed) { Aim(); }
        }

        // ---- Part contract --------------------------------------------------

        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) { return packMass; }
        public ModifierChangeWhen GetModuleMassChangeWhen() { return ModifierChangeWhen.CONSTANTLY; }

        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit) { return packCost; }
        public ModifierChangeWhen GetModuleCostChangeWhen() { return ModifierChangeWhen.CONSTANTLY; }
    }
}
