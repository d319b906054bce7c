/*
 * Puts a gate in front of the stock experiment's deploy: depending on requires, the vessel's rig
 * must report the arm placed, the mast up or a sample held. If the condition fails, a screen
 * message is posted and deployment is skipped. OnStart uses reflection to rebind the stock event
 * and action delegates to the gated methods, and GetInfo adds the requirement as a coloured line.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MSLCuriosity
{
    // A science experiment that may need the arm placed, the mast up or a sample
    // taken on the vessel's rig before it can be deployed.
    public class ModuleCuriosityExperiment : ModuleScienceExperiment
    {
        [KSPField]
        public string requires = "";

        private ModuleCuriosityRig Rig()
        {
            if (vessel == null)
                return null;
            return vessel.FindPartModuleImplementing<ModuleCuriosityRig>();
        }

        public string Blocked()
        {
            // Outside flight, or with no requirement, nothing is blocked.
            if (requires == "" || !HighLogic.LoadedSceneIsFlight)
                return null;
            ModuleCuriosityRig rig = Rig();
            string title = experiment != null ? experiment.experimentTitle : experimentID;
            // An unrecognised requires value counts as ready, but a vessel with no rig blocks any
            // requirement.
            bool ready = rig != null && (requires == "arm" ? rig.ArmPlaced
                : requires == "mast" ? rig.MastUp
                : requires == "sample" ? rig.HasSample
                : true);
            if (ready)
                return null;
            // The key is built from requires, and the experiment title is passed as the first
            // argument.
            return KSP.Localization.Localizer.Format("#MSL_Curiosity_UI_need_" + requires, new string[] { title });
        }

        private bool Gate()
        {
            string message = Blocked();
            if (message == null)
                return true;
            ScreenMessages.PostScreenMessage(message, 5f, ScreenMessageStyle.UPPER_LEFT);
            return false;
        }

        public void DeployExperiment()
        {
            // Reached from the event through the delegate rebound in OnStart.
            if (Gate())
                base.DeployExperiment();
        }

        public void DeployAction(KSPActionParam p)
        {
            if (Gate())
                base.DeployAction(p);
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (requires == "")
                return;
            // Compiler-generated backing fields of the onEvent auto-properties; if either lookup
            // fails, that path stays ungated and a warning is logged.
            FieldInfo eventField = typeof(BaseEvent).GetField("<onEvent>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo actionField = typeof(BaseAction).GetField("<onEvent>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            if (eventField != null && Events.Contains("DeployExperiment"))
                eventField.SetValue(Events["DeployExperiment"], new BaseEventDelegate(DeployExperiment));
            BaseAction action = Actions["DeployAction"];
            if (actionField != null && action != null)
                actionField.SetValue(action, new BaseActionDelegate(DeployAction));
            if (eventField == null || actionField == null)
                Debug.LogWarning("[MSLCuriosity] " + experimentID + ": could not gate the stock deploy event/action");
        }

        public override string GetInfo()
        {
            string info = base.GetInfo();
            if (requires != "")
                info = info + "\n<color=#ffa500>" + MSL.Localization.Text.Get("#MSL_Curiosity_UI_req_" + requires) + "</color>";
            return info;
        }
    }
}
