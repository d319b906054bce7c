/*
 * A part module that releases the rover hanging under the crane and lowers it on several
 * spring-limited joints whose length grows over time, drawing each line and a coiled umbilical
 * cable. StartLowering picks the rover, decouples it and sets pending. FixedUpdate waits until the
 * rover belongs to another vessel, then MakeJoints builds one joint per tip transform and starts
 * lowering. Each physics step lengthens the joint limits up to bridleLength, sums the joint forces
 * into tension and damps the rover's twist, while LateUpdate redraws the lines. Cut removes the
 * joints and lines, and the umbilical then follows the rover and reels in through umbPhase 2 and 3
 * before it is dropped.
 */
using System.Collections.Generic;
using UnityEngine;
using MSL.Localization;

namespace MSLSkyCrane
{
    public class ModuleMSLBridle : PartModule
    {
        private const string Group = "mslSkyCrane";
        private const string GroupName = "#MSL_SkyCrane_UI_grp_SkyCrane";

        [KSPField]
        public string exitTransform = "bridleExit";
        /// <summary>
        /// Comma-separated transform names. Names not found on the model are skipped, and the
        /// number found sets how many joints and lines are made.
        /// </summary>
        [KSPField]
        public string tipTransforms = "bridleTip_1,bridleTip_2,bridleTip_3";
        [KSPField]
        public float bridleLength = 7.5f;
        /// <summary>
        /// Metres per second added to the joint limit. Starting from 3 m, after 4 s the limit is 3
        /// + 0.75 × 4 = 6 m, and it is capped at bridleLength.
        /// </summary>
        [KSPField]
        public float payoutRate = 0.75f;
        /// <summary>
        /// Spring and damper of each joint's soft linear limit.
        /// </summary>
        [KSPField]
        public float spring = 120f;
        [KSPField]
        public float damper = 12f;
        [KSPField]
        public float lineWidth = 0.014f;
        [KSPField]
        public string umbilicalExitTransform = "umbilicalExit";
        [KSPField]
        public string umbilicalTipTransform = "umbilicalTip";
        [KSPField]
        public string roverUmbilicalTransform = "umbilicalAttach";
        [KSPField]
        public float umbilicalWidth = 0.0127f;
        /// <summary>
        /// Slack added to bridleLength for the umbilical, so with the defaults its natural length
        /// at full payout is 7.8 m.
        /// </summary>
        [KSPField]
        public float umbilicalExtra = 0.3f;
        /// <summary>
        /// Smallest coil radius; the radius is clamped to at most six times this.
        /// </summary>
        [KSPField]
        public float curlRadius = 0.05f;
        /// <summary>
        /// Length along the cable for one coil turn, floored at 0.01 where it is used.
        /// </summary>
        [KSPField]
        public float curlPitch = 0.3f;
        /// <summary>
        /// Natural period in seconds of the twist spring; zero or less turns HoldTwist off.
        /// </summary>
        [KSPField]
        public float twistPeriod = 4f;
        /// <summary>
        /// Damping ratio of the twist spring.
        /// </summary>
        [KSPField]
        public float twistDamping = 0.8f;
        /// <summary>
        /// Current joint limit in metres, shown only while lowering.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "#MSL_SkyCrane_UI_Bridle_out", guiUnits = " m", guiFormat = "F2", groupName = Group, groupDisplayName = GroupName)]
        public float payout;
        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "#MSL_SkyCrane_UI_Bridle", groupName = Group, groupDisplayName = GroupName)]
        public string status = Text.Get("#MSL_SkyCrane_UI_stowed");

        private readonly List<Transform> tips = new List<Transform>();
        /// <summary>
        /// Tip positions in the rover's local space, taken at release; index-matched with tips,
        /// joints and lines.
        /// </summary>
        private readonly List<Vector3> roverAnchors = new List<Vector3>();
        private readonly List<ConfigurableJoint> joints = new List<ConfigurableJoint>();
        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        private Transform exit;
        // umbilical cutter cable, drawn separately from the bridle
        private const int UmbPoints = 160;
        private Transform umbExit, umbTip;
        /// <summary>
        /// roverUmbilical is the cable's end in rover space; umbLoose is its world end, which stays
        /// frozen once the rover is gone so the reel-in still has a target.
        /// </summary>
        private Vector3 roverUmbilical, umbLoose;
        private LineRenderer umbLine;
        private int umbPhase;       // 0 none, 1 attached to the rover, 2 following the rover after the cut, 3 reeling back in
        /// <summary>
        /// Time.time when phase 2 or phase 3 began.
        /// </summary>
        private float umbPhaseTime;
        public Part rover;
        public bool lowering;
        public bool cut;
        /// <summary>
        /// Sum of the joint force magnitudes, recomputed each physics step.
        /// </summary>
        public float tension;
        /// <summary>
        /// Longest exit-to-anchor distance when the joints are made, so lowering starts from the
        /// current spacing instead of snapping to a shorter limit.
        /// </summary>
        private float startLength;
        private float startTime;
        /// <summary>
        /// Crane forward expressed in rover space at joint creation; HoldTwist steers back toward
        /// this relative heading.
        /// </summary>
        private Vector3 twistRef;
        /// <summary>
        /// Set once the rover is decoupled, while the joints wait for the separation to take
        /// effect.
        /// </summary>
        private bool pending;
        /// <summary>
        /// Set by OnDestroy so Cut skips effects and drops the umbilical instead of animating it.
        /// </summary>
        private bool destroying;
        /// <summary>
        /// Last step's full state, so the stop effect plays only on the step the lines reach full
        /// length.
        /// </summary>
        private bool fullLength;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // May be null, in which case StartLowering does nothing.
            exit = part.FindModelTransform(exitTransform);
            foreach (var name in tipTransforms.Split(','))
            {
                var t = part.FindModelTransform(name.Trim());
                if (t != null)
                    tips.Add(t);
            }
            umbExit = part.FindModelTransform(umbilicalExitTransform);
            umbTip = part.FindModelTransform(umbilicalTipTransform);
            UpdateMenu();
        }

        // only the buttons that apply should show up
        private void UpdateMenu()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            // While pending or lowering only Cut is offered; once cut, StartLowering stays hidden.
            var active = lowering || pending;
            Events["StartLowering"].guiActive = !active && !cut;
            Events["Cut"].guiActive = active;
            Fields["payout"].guiActive = lowering;
            Fields["status"].guiActive = active || cut;
            MonoUtilities.RefreshPartContextWindow(part);
        }

        [KSPEvent(guiActive = true, guiName = "#MSL_SkyCrane_UI_Release_and_lower_rover", groupName = Group, groupDisplayName = GroupName)]
        public void StartLowering()
        {
            // Only one release is possible: after a cut, cut stays true and this always returns.
            if (lowering || pending || cut || exit == null || tips.Count == 0)
                return;

            // rover is the part on the bottom attach node, or failing that the first child that is not a sky crane part
            var node = part.FindAttachNode("bottom");
            rover = node != null ? node.attachedPart : null;
            if (rover == null)
                foreach (var child in part.children)
                    if (child.partInfo == null || !child.partInfo.name.StartsWith("MSL.SC."))
                    {
                        rover = child;
                        break;
                    }
            if (rover == null)
            {
                status = Text.Get("#MSL_SkyCrane_UI_no_rover_attached");
                Fields["status"].guiActive = true;
                return;
            }

            // Anchors are taken before decoupling, so each records where its tip sits on the
            // attached rover and later becomes that joint's connected anchor.
            roverAnchors.Clear();
            foreach (var tip in tips)
                roverAnchors.Add(rover.transform.InverseTransformPoint(tip.position));

            // the umbilical ends at the rover's attach point, or failing that where its tip sits now
            var att = string.IsNullOrEmpty(roverUmbilicalTransform) ? null : rover.FindModelTransform(roverUmbilicalTransform);
            if (att != null)
                roverUmbilical = rover.transform.InverseTransformPoint(att.position);
            else if (umbTip != null)
                roverUmbilical = rover.transform.InverseTransformPoint(umbTip.position);

            // fire the decoupler on the bottom node if there is one, otherwise decouple the rover directly;
            // the joints go on once it is separate.
            ModuleDecouple bridleDecoupler = null;
            // If several decouplers use the bottom node, the last one found is used.
            foreach (var decoupler in part.FindModulesImplementing<ModuleDecouple>())
                if (decoupler.explosiveNodeID == "bottom")
                    bridleDecoupler = decoupler;
            // An already-fired decoupler falls through to decoupling the rover part itself.
            if (bridleDecoupler != null && !bridleDecoupler.isDecoupled)
                bridleDecoupler.Decouple();
            else
                rover.decouple();
            // No joints yet: FixedUpdate makes them once the rover has its own vessel.
            pending = true;
            status = Text.Get("#MSL_SkyCrane_UI_rover_released");
            UpdateMenu();
        }

        [KSPAction("#MSL_SkyCrane_UI_Sky_crane_release_and_lower_rover")]
        public void StartLoweringAction(KSPActionParam p) { StartLowering(); }

        [KSPEvent(guiActive = true, guiName = "#MSL_SkyCrane_UI_Cut_bridles", groupName = Group, groupDisplayName = GroupName)]
        public void Cut()
        {
            // Effects play only when a lowering was under way and the part is not being destroyed.
            if (part != null && !destroying && (lowering || pending))
            {
                part.Effect("mslBridleReel", 0f);
                part.Effect("mslBridleCut");
            }
            foreach (var joint in joints)
                if (joint != null)
                    Destroy(joint);
            joints.Clear();
            foreach (var line in lines)
                if (line != null)
                    Destroy(line.gameObject);
            lines.Clear();
            // The umbilical animates back only if it is still fitted to an existing rover; in
            // every other case it is removed at once.
            if (umbLine != null && umbPhase == 1 && !destroying && rover != null && part != null)
            {
                // the umbilical is still fitted to the rover, so curl it back in
                umbPhase = 2;
                umbPhaseTime = Time.time;
            }
            else
                DropUmbilical();
            // Clearing lowering and pending stops FixedUpdate and the line drawing.
            lowering = false;
            cut = true;
            pending = false;
            tension = 0f;
            status = Text.Get("#MSL_SkyCrane_UI_cut");
            if (part != null)
                UpdateMenu();
        }

        [KSPAction("#MSL_SkyCrane_UI_Sky_crane_cut_bridles")]
        public void CutAction(KSPActionParam p) { Cut(); }

        private void MakeJoints()
        {
            // Without both rigidbodies no joints are made.
            if (rover == null || rover.rb == null || part.rb == null)
                return;
            startLength = 0f;
            // For tips at 2.1, 2.4 and 2.2 m from the exit, startLength is 2.4 m and every joint
            // starts with that limit.
            for (int i = 0; i < tips.Count; i++)
            {
                var rt = rover.transform.TransformPoint(roverAnchors[i]);
                startLength = Mathf.Max(startLength, (rt - exit.position).magnitude);
            }

            for (int i = 0; i < tips.Count; i++)
            {
                // All joints sit on the crane, share the exit point as their anchor and each ties
                // to a different rover anchor, so each behaves like a rope with a maximum length.
                var j = part.gameObject.AddComponent<ConfigurableJoint>();
                j.connectedBody = rover.rb;
                j.autoConfigureConnectedAnchor = false;
                j.anchor = part.transform.InverseTransformPoint(exit.position);
                j.connectedAnchor = roverAnchors[i];
                // A limited linear motion bounds the distance between anchors; free angular motion
                // lets the rover swing and turn.
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Limited;
                j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Free;
                j.linearLimitSpring = new SoftJointLimitSpring { spring = spring, damper = damper };
                j.linearLimit = new SoftJointLimit { limit = startLength, contactDistance = 0.05f };
                j.enableCollision = true;
                // Infinite break values mean only Cut or Destroy removes the joints.
                j.breakForce = j.breakTorque = float.PositiveInfinity;
                joints.Add(j);
            }
            for (int i = 0; i < tips.Count; i++)
                lines.Add(NewLine("MSL_Bridle_" + i, 2, lineWidth, new Color(0.1f, 0.1f, 0.09f)));
            if (umbTip != null)
            {
                // Clears any earlier umbilical line before a new one is made.
                DropUmbilical();
                umbLine = NewLine("MSL_Umbilical", UmbPoints, umbilicalWidth, new Color(0.62f, 0.42f, 0.1f));
                umbPhase = 1;
            }
            twistRef = rover.transform.InverseTransformDirection(part.transform.forward);
            startTime = Time.time;
            lowering = true;
            fullLength = false;
            part.Effect("mslBridleStart");
            status = Text.Get("#MSL_SkyCrane_UI_lowering");
            UpdateMenu();
        }

        private static LineRenderer NewLine(string name, int points, float width, Color colour)
        {
            // The object is unparented and its positions are in world space, so the line is fully
            // redrawn every frame.
            var go = new GameObject(name);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.startWidth = lr.endWidth = width;
            lr.numCornerVertices = 2;
            // Falls back to a built-in shader when the KSP one is not found.
            lr.material = new Material(Shader.Find("KSP/Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default"));
            lr.startColor = lr.endColor = colour;
            return lr;
        }

        private void DropUmbilical()
        {
            if (umbLine != null)
                Destroy(umbLine.gameObject);
            umbLine = null;
            umbPhase = 0;
        }

        // umbilical top, wherever the body flap model puts the exit
        private Vector3 UmbilicalStart() { return (umbExit != null ? umbExit : exit).position; }

        // the cable, drawn along the straight line between the two ends with a coil around it
        // whose radius grows with the spare length and fades out towards both ends
        private void DrawUmbilical(Vector3 start, Vector3 end, float len)
        {
            Vector3 delta = end - start;
            float chord = delta.magnitude;
            // When both ends coincide, every point collapses onto the start.
            if (chord < 0.001f)
            {
                for (int i = 0; i < UmbPoints; i++)
                    umbLine.SetPosition(i, start);
                return;
            }
            Vector3 xAxis = delta / chord;
            // Builds a frame around the chord from the crane's axes, switching to its right axis
            // when the chord lies almost along its forward axis.
            Vector3 yAxis = Vector3.Cross(xAxis, part.transform.forward);
            if (yAxis.sqrMagnitude < 0.0001f)
                yAxis = Vector3.Cross(xAxis, part.transform.right);
            yAxis.Normalize();
            Vector3 zAxis = Vector3.Cross(xAxis, yAxis);

            // Radians of coil per metre of chord.
            float kappa = 2f * Mathf.PI / Mathf.Max(curlPitch, 0.01f);
            // Ratio of cable length to span, never below 1, so a taut cable still gets the minimum
            // coil.
            float k = Mathf.Max(len / chord, 1f);
            // the coil takes up the spare cable
            float radius = Mathf.Clamp(Mathf.Sqrt(k * k - 1f) / kappa * 1.3f, curlRadius, 6f * curlRadius);
            // keep the coil no wider than a quarter of the span
            radius = Mathf.Min(radius, 0.25f * chord);
            // Distance over which the coil fades in near each end.
            float taper = Mathf.Max(curlPitch * 0.8f, 0.001f);
            for (int i = 0; i < UmbPoints; i++)
            {
                float f = i / (float)(UmbPoints - 1);
                float rest = chord * (1f - f);
                // The product of the two SmoothSteps is zero at both ends, so the cable meets its
                // end points exactly.
                float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(chord * f / taper))
                             * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(rest / taper));
                float turn = rest / Mathf.Max(curlPitch, 0.01f);
                // Perlin noise scales the amplitude by roughly 0.7 to 1.3 so the coil looks
                // uneven.
                float amp = radius * fade * (0.7f + 0.6f * Mathf.PerlinNoise(turn * 0.5f, 0.37f));
                // Noise shifts the phase by roughly ±0.75 rad around the steady helix.
                float phase = kappa * rest + 1.5f * (Mathf.PerlinNoise(turn * 0.27f, 4.1f) - 0.5f);
                Vector3 p = start + delta * f + (yAxis * Mathf.Cos(phase) + zAxis * Mathf.Sin(phase)) * amp;
                umbLine.SetPosition(i, p);
            }
        }

        // after the cut the umbilical follows the rover until it runs taut, then reels back in
        private void RetractUmbilical()
        {
            // With the line or the crane gone there is nothing to animate, so it is removed.
            if (umbLine == null || part == null)
            {
                DropUmbilical();
                return;
            }
            Vector3 start = UmbilicalStart();
            float natural = bridleLength + umbilicalExtra;
            if (umbPhase == 2)
            {
                // The end follows the rover while it exists; afterwards it keeps its last
                // position.
                if (rover != null)
                    umbLoose = rover.transform.TransformPoint(roverUmbilical);
                float span = (umbLoose - start).magnitude;
                // Reeling starts when the cable runs taut, the rover is gone, or 1.5 s have
                // passed, whichever comes first.
                if (rover == null || span >= natural || Time.time - umbPhaseTime > 1.5f)
                {
                    umbPhase = 3;
                    umbPhaseTime = Time.time;
                }
                // The length never drops below the span, so the cable is never drawn shorter than
                // the straight line.
                DrawUmbilical(start, umbLoose, Mathf.Max(natural, span));
                return;
            }
            // phase 3: reel it back in over 0.8 s, easing in and out
            float f = Mathf.Clamp01((Time.time - umbPhaseTime) / 0.8f);
            if (f >= 1f)
            {
                DropUmbilical();
                return;
            }
            // SmoothStep easing: at f = 0.5 the end is halfway home.
            Vector3 end = Vector3.Lerp(umbLoose, start, f * f * (3f - 2f * f));
            // Drawn 4% longer than the span at the start, easing to exactly the span so the coil
            // flattens as it arrives.
            DrawUmbilical(start, end, (end - start).magnitude * (1f + 0.04f * (1f - f)));
        }

        public void FixedUpdate()
        {
            // Outside flight nothing is simulated.
            if (!HighLogic.LoadedSceneIsFlight) return;
            // the rover's vessel is only fixed once it really separates, which takes a frame or two
            if (pending && rover != null && rover.vessel != vessel && rover.rb != null)
            {
                pending = false;
                MakeJoints();
            }
            if (!lowering) return;
            // Losing either body ends the lowering as if the bridles had been cut.
            if (rover == null || rover.rb == null || part.rb == null)
            {
                Cut();
                return;
            }
            // With startLength 3 and default rates, after 6 s the limit is min(7.5, 3 + 4.5) = 7.5
            // m.
            float len = Mathf.Min(bridleLength, startLength + payoutRate * (Time.time - startTime));
            payout = len;
            tension = 0f;
            for (int i = 0; i < joints.Count; i++)
            {
                var j = joints[i];
                if (j == null) continue;
                j.linearLimit = new SoftJointLimit { limit = len, contactDistance = 0.05f };
                // tension is the sum of the force each joint currently applies.
                tension += j.currentForce.magnitude;
            }
            HoldTwist();

            // Small tolerance so float rounding at the cap still counts as full.
            bool full = len >= bridleLength - 0.001f;
            if (full)
                status = Text.Get("#MSL_SkyCrane_UI_full_length");
            // Reel sound runs at full power while paying out and silences at full length.
            part.Effect("mslBridleReel", full ? 0f : 1f);
            if (full && !fullLength)
                part.Effect("mslBridleStop");
            fullLength = full;
        }

        // the rover hangs on its lines and would otherwise spin freely while it comes down
        private void HoldTwist()
        {
            var rb = rover.rb;
            var craneRb = part.rb;
            // the line from the rover's centre of mass up to the exit
            var d = exit.position - rb.worldCenterOfMass;
            // Skipped when the rover's centre of mass is at the exit, since the axis is then
            // undefined.
            if (d.sqrMagnitude < 1e-4f || twistPeriod <= 0f) return;
            d.Normalize();
            // twist about that line between the crane's heading and the rover's heading
            // taken when the lines went out
            var a = Vector3.ProjectOnPlane(part.transform.forward, d);
            var b = Vector3.ProjectOnPlane(rover.transform.TransformDirection(twistRef), d);
            // Headings nearly along the axis give no usable angle.
            if (a.sqrMagnitude < 1e-4f || b.sqrMagnitude < 1e-4f) return;
            // Signed angle in radians about d, from the rover's remembered heading to the crane's
            // current one.
            float twist = Vector3.SignedAngle(b, a, d) * Mathf.Deg2Rad;
            // Relative spin rate about the axis; damping acts on this, not on absolute spin.
            float rate = Vector3.Dot(rb.angularVelocity - craneRb.angularVelocity, d);
            // a damped spring on the twist, scaled by the rover's inertia about the line,
            // applied equally and oppositely to both bodies
            var local = Quaternion.Inverse(rb.rotation * rb.inertiaTensorRotation) * d;
            var moments = rb.inertiaTensor;
            float inertia = local.x * local.x * moments.x + local.y * local.y * moments.y + local.z * local.z * moments.z;
            float w = Mathf.PI * 2f / twistPeriod;
            // Torque I(ω²θ − 2ζωθ̇) makes a damped oscillator with period twistPeriod and damping
            // ratio twistDamping; for a 4 s period ω ≈ 1.571 and ω² ≈ 2.467.
            var torque = d * (inertia * (w * w * twist - 2f * twistDamping * w * rate));
            rb.AddTorque(torque, ForceMode.Force);
            // The equal and opposite torque on the crane keeps the pair's total spin unchanged.
            craneRb.AddTorque(-torque, ForceMode.Force);
        }

        // redraw the lines every frame
        public void LateUpdate()
        {
            // After a cut only the umbilical is drawn, since the bridle lines are already
            // destroyed.
            if (umbPhase >= 2)
            {
                RetractUmbilical();
                return;
            }
            if (!lowering || rover == null || exit == null) return;
            for (int i = 0; i < lines.Count; i++)
            {
                // Each bridle is a straight two-point line from the shared exit to its rover
                // anchor.
                lines[i].SetPosition(0, exit.position);
                lines[i].SetPosition(1, rover.transform.TransformPoint(roverAnchors[i]));
            }
            // the umbilical, paid out in step with the bridle
            if (umbLine != null)
            {
                Vector3 start = UmbilicalStart();
                Vector3 end = rover.transform.TransformPoint(roverUmbilical);
                // Natural length grows in proportion to payout: at payout 3.75 with defaults it is
                // 3.75 × 7.8 / 7.5 = 3.9 m.
                float natural = payout * (bridleLength + umbilicalExtra)
                                / Mathf.Max(bridleLength, 0.01f);
                DrawUmbilical(start, end, Mathf.Max(natural, (end - start).magnitude));
            }
        }

        public void OnDestroy()
        {
            // Set first so that Cut, if called, skips effects and drops the umbilical immediately.
            destroying = true;
            if (lowering)
                Cut();
            // Also removes an umbilical still in phase 2 or 3 after an earlier cut.
            DropUmbilical();
        }
    }
}
