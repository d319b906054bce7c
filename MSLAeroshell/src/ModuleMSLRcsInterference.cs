using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.Localization;
using MSL.Localization;

namespace MSLAeroshell
{
    // Applies a torque from the interaction of the descent stage's RCS jets
    // with the flow around the aeroshell, scaled by Mach and dynamic pressure.
    public class ModuleMSLRcsInterference : PartModule
    {
        const string Group = "mslGuidance";
        const string GroupName = "#MSL_Aeroshell_UI_grp_Guidance";

        // Fraction of the jets' own torque added again, by Mach.
        [KSPField] public FloatCurve gainMach = new FloatCurve();
        // Cross-flow coupling torque as a fraction of the jets' torque, by Mach.
        [KSPField] public FloatCurve couplingMach = new FloatCurve();
        // Dynamic pressure (kPa) at which the effect reaches half strength.
        [KSPField] public float qHalf = 0.5f;

        // Parts whose RCS modules are counted.
        [KSPField] public string rcsPartPrefix = "MSL.SC.";
        [KSPField] public string stagePartName = "MSL.SkyCrane";

        [KSPField(guiName = "#MSL_Aeroshell_UI_Interference_torque",
                  guiUnits = " kN m", guiFormat = "F3",
                  groupName = Group, groupDisplayName = GroupName, groupStartCollapsed = false)]
        public float torqueKNm;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Interference_RCS",
                  guiFormat = "P0",
                  groupName = Group, groupDisplayName = GroupName, groupStartCollapsed = false)]
        public float ratio;
        [KSPField(guiName = "#MSL_Aeroshell_UI_Interference_status",
                  groupName = Group, groupDisplayName = GroupName, groupStartCollapsed = false)]
        public string status = Text.Get("#MSL_Aeroshell_UI_standby");

        readonly List<ModuleRCS> rcs = new List<ModuleRCS>();
        int topologyPartCount = -1;
        Vessel topologyVessel;

        public override void OnStart(StartState state)
        {
            // Defaults when the part config gives no curves.
            if (gainMach.Curve.length == 0)
            {
                gainMach.Add(0f,  0.05f);
                gainMach.Add(3f,  0.05f);
                gainMach.Add(5f,  0f);
                gainMach.Add(10f, 0.08f);
                gainMach.Add(18f, 0.15f);
                gainMach.Add(30f, 0.15f);
            }
            if (couplingMach.Curve.length == 0)
            {
                couplingMach.Add(0f,  0f);
                couplingMach.Add(5f,  0f);
                couplingMach.Add(10f, 0.03f);
                couplingMach.Add(18f, 0.05f);
                couplingMach.Add(30f, 0.05f);
            }
        }

        void Refresh()
        {
            // Rescan only when the vessel or its part count changes.
            if (topologyVessel == vessel && topologyPartCount == vessel.parts.Count) return;
            topologyVessel = vessel;
            topologyPartCount = vessel.parts.Count;
            rcs.Clear();
            foreach (Part p in vessel.parts)
            {
                if (p.partInfo == null) continue;
                string n = p.partInfo.name;
                // The stage part matches by exact name, the others by prefix.
                if (n != stagePartName && !n.StartsWith(rcsPartPrefix)) continue;
                rcs.AddRange(p.FindModulesImplementing<ModuleRCS>());
            }
        }

        void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || part.Rigidbody == null
                || vessel.packed) return;
            // Zeroed each step so the readouts show zero whenever a check below returns early.
            torqueKNm = 0f;
            ratio = 0f;
            Refresh();
            if (rcs.Count == 0) { status = Text.Get("#MSL_Aeroshell_UI_no_descent_stage_RCS"); return; }
            double q = vessel.dynamicPressurekPa;
            if (q <= 0.0001 || vessel.srfSpeed < 1) { status = Text.Get("#MSL_Aeroshell_UI_no_flow"); return; }
            Vector3 com = vessel.CoM;
            // Torque of the jets currently firing about the vessel's centre of mass.
            Vector3 applied = Vector3.zero;
            for (int i = 0; i < rcs.Count; i++)
            {
                ModuleRCS r = rcs[i];
                if (r.thrustForces == null || !r.rcsEnabled || r.flameout) continue;
                for (int t = 0; t < r.thrusterTransforms.Count && t < r.thrustForces.Length; t++)
                {
                    float F = r.thrustForces[t];
                    if (F <= 0) continue;
                    Transform tt = r.thrusterTransforms[t];
                    // Thrust pushes against the transform axis, hence -dir in the force.
                    Vector3 dir = r.useZaxis ? tt.forward : tt.up;
                    // Torque about the centre of mass: lever arm crossed with force.
                    applied += Vector3.Cross(tt.position - com, -dir * F);
                }
            }
            float authority = applied.magnitude;
            if (authority < 1e-6f) { status = Text.Get("#MSL_Aeroshell_UI_jets_off"); return; }
            float M = (float)vessel.mach;
            // eta is 0.5 at q = qHalf and tends to 1: with qHalf 0.5, q = 1.5 gives 0.75.
            float eta = (float)(q / (q + qHalf));
            // At Mach 18 with the default gain of 0.15 and eta 0.75, this adds 0.1125 of the jets'
            // torque along its own direction.
            Vector3 torque = applied * (gainMach.Evaluate(M) * eta);
            // Coupling torque about the axis normal to the part axis and the flow.
            Vector3 axis = part.transform.up;
            Vector3 flow = -(Vector3)vessel.srf_velocity.normalized;
            Vector3 side = Vector3.Cross(axis, flow);
            // Flow along the part axis leaves no side axis; skipping it avoids normalising a zero
            // vector.
            if (side.sqrMagnitude > 1e-6f)
                torque += side.normalized * (authority * couplingMach.Evaluate(M) * eta);
            part.Rigidbody.AddTorque(torque, ForceMode.Force);
            torqueKNm = torque.magnitude;
            // Ratio of the added torque to the jets' own torque.
            ratio = torqueKNm / authority;
            status = Localizer.Format("#MSL_Aeroshell_UI_active_M_1", M.ToString("F1"));
        }

        public override string GetInfo() { return Text.Get("#MSL_Aeroshell_UI_RcsInterference_Info"); }
    }
}
