/*
 * Once the part's decoupler reports decoupled in flight, this module applies its own drag opposite
 * surface velocity, with dynamic pressure times Cd(Mach) times reference area. When a
 * FARAeroPartModule is on the part, reflection replaces that module's aero-force modifier with a
 * zero-force delegate. SetShielded(true) is then called every physics tick. With onlyWithFAR set
 * and no FAR module, the module disables itself at decoupling.
 */
using System;
using System.Reflection;
using UnityEngine;
using KSP.Localization;

namespace MSLAeroshell
{
    public class ModuleMSLShieldAero : PartModule
    {
        const string Group = "mslShieldAero";
        const string GroupName = "#MSL_Aeroshell_UI_grp_ShieldAero";

        [KSPField] public float referenceArea = 15.904f;
        [KSPField] public FloatCurve cdMach = new FloatCurve();
        [KSPField] public bool onlyWithFAR = true;

        [KSPField(guiName = "#MSL_Aeroshell_UI_Shield_aero_status", groupName = Group,
            groupDisplayName = GroupName, groupStartCollapsed = true)]
        public string status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_standby");

        [KSPField(guiName = "#MSL_Aeroshell_UI_Shield_drag", guiUnits = " kN", guiFormat = "F2",
            groupName = Group, groupDisplayName = GroupName, groupStartCollapsed = true)]
        public float dragKN;

        private static readonly Func<Part, Vector3, Vector3> ZeroForce = (p, f) => Vector3.zero;
        private ModuleDecouple decoupler;
        private PartModule farModule;
        private MethodInfo farSetShielded;
        private readonly object[] shieldedArgs = { true };
        private bool active;

        public override void OnStart(StartState state)
        {
            decoupler = part.FindModuleImplementing<ModuleDecouple>();
            if (!HighLogic.LoadedSceneIsFlight) return;
            // Defaults to Cd 1.05 at Mach 0, 1.368 at Mach 2.09 and 1.588 at Mach 5.83 when no
            // curve is configured.
            if (cdMach.Curve.length == 0)
            {
                cdMach.Add(0f, 1.05f); cdMach.Add(2.09f, 1.368f); cdMach.Add(5.83f, 1.588f);
            }
            // If several modules match, the last one found is used.
            foreach (PartModule x in part.Modules) if (x.moduleName == "FARAeroPartModule") farModule = x;
            if (farModule != null) farSetShielded = farModule.GetType().GetMethod("SetShielded",
                BindingFlags.Instance | BindingFlags.Public);
        }
        void Activate()
        {
            active = true;
            if (farModule != null)
            {
                PropertyInfo p = farModule.GetType().GetProperty("AeroForceModifier",
                    BindingFlags.Instance | BindingFlags.Public);
                // The delegate is installed only when the property is writable and has exactly
                // this delegate type; otherwise nothing is changed.
                if (p != null && p.CanWrite && p.PropertyType == typeof(Func<Part, Vector3, Vector3>))
                    p.SetValue(farModule, ZeroForce, null);
            }
            status = farModule != null ?
                MSL.Localization.Text.Get("#MSL_Aeroshell_UI_active_FAR_bypassed") :
                MSL.Localization.Text.Get("#MSL_Aeroshell_UI_active");
            Debug.Log("[MSLAeroshell] " + part.partInfo.title + ": jettisoned-shield aero " + status);
        }
        void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || part.Rigidbody == null) return;
            if (!active)
            {
                if (decoupler == null || !decoupler.isDecoupled) return;
                if (onlyWithFAR && farModule == null)
                {
                    status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_inactive_no_FAR");
                    // Disabling the module stops FixedUpdate, so this check runs only once.
                    enabled = false; return;
                }
                Activate();
            }
            // Called every tick with the shared { true } argument array, not only once on
            // activation.
            if (farSetShielded != null) farSetShielded.Invoke(farModule, shieldedArgs);
            Vector3d v = vessel.srf_velocity; double speed = v.magnitude;
            // Below 0.1 m/s there is no stable drag direction, so no force is applied.
            if (speed < 0.1 || vessel.atmDensity <= 0) { dragKN = 0; return; }
            double q = 0.5 * vessel.atmDensity * speed * speed;
            // Example: density 0.01 kg/m³ at 1000 m/s gives q = 5000 Pa; at Mach 5.83 Cd is 1.588,
            // so 5000 × 1.588 × 15.904 / 1000 gives about 126.3 kN.
            double kn = q * cdMach.Evaluate((float)vessel.mach) * referenceArea / 1000.0;
            // The force is applied along the negative unit surface-velocity vector.
            part.Rigidbody.AddForce(-(Vector3)(v / speed) * (float)kn, ForceMode.Force);
            dragKN = (float)kn;
        }
        public override string GetInfo() { return Localizer.Format("#MSL_Aeroshell_UI_After_jettison_replaces_FAR_aerodynamics_on_this_shield_with_a_CD_Mach_drag_model_reference_area_1_m2", referenceArea.ToString("F2")); }
    }
}
