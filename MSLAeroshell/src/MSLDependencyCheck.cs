/*
 * On entering the main menu, gathers installation problems into a list, logs each one, and shows
 * them all in a single dialog; when there are none it only logs OK. Collect adds localized
 * messages in a fixed order: missing assemblies, a wrong plugin folder, leftover old folders, then
 * the game version. If Collect throws, a warning is logged and no dialog appears, so any problems
 * already found are dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MSLAeroshell
{
    // Checks at the main menu that the required mods and plugins are loaded,
    // that this plugin sits in GameData/MarsScienceLab/Plugins, that no
    // folders of older releases are left and that the game is 1.12. Problems
    // are logged and listed in a popup.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class MSLDependencyCheck : MonoBehaviour
    {
        /// <summary>
        /// Each name is checked both directly under GameData and under GameData/MarsScienceLab.
        /// </summary>
        static readonly string[] OldFolders = { "MSL_Aeroshell", "MSL_CruiseStage", "MSL_SkyCrane", "MSL_Curiosity" };

        void Start()
        {
            Debug.Log("[MSL] Mars Science Lab " + MSLVersion.Text);
            List<string> problems = new List<string>();
            try {
                Collect(problems);
            } catch (Exception e) {
                Debug.LogWarning("[MSL] dependency check failed: " + e.Message);
                return;
            }
            if (problems.Count == 0) { Debug.Log("[MSL] dependency check: OK"); return; }
            foreach (string problem in problems) Debug.LogWarning("[MSL] dependency check: " + problem);
            // The dialog text is the intro followed by each problem on its own line, prefixed with
            // "- ".
            PopupDialog.SpawnPopupDialog(
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                "MSLDependencyCheck", KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_title"),
                KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_intro") + "\n\n- " + String.Join("\n- ", problems.ToArray()),
                KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_ok"),
                false, HighLogic.UISkin, true, "");
        }

        static bool Loaded(string assemblyName)
        {
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a.assembly != null && string.Equals(a.assembly.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static void Collect(List<string> problems)
        {
            if (!Loaded("ModuleManager")) problems.Add(KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_mm"));
            if (!Loaded("TexturesUnlimited")) problems.Add(KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_tu"));
            foreach (string dll in new string[] { "MSLSkyCrane", "MSLCuriosity" })
                if (!Loaded(dll)) problems.Add(KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_dll", dll + ".dll"));

            string gameRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData"));
            // This is the folder of the running plugin DLL, which is compared with the expected
            // Plugins folder.
            string here = System.IO.Path.GetDirectoryName(typeof(MSLDependencyCheck).Assembly.Location);
            string plugins = System.IO.Path.Combine(System.IO.Path.Combine(gameRoot, "MarsScienceLab"), "Plugins");
            // If the location yields no folder, the path check is skipped.
            if (here != null)
            {
                // Trailing separators are trimmed on both sides and the comparison ignores case,
                // so "…\Plugins\" and "…\plugins" count as equal.
                string hereFull = System.IO.Path.GetFullPath(here).TrimEnd('\\', '/');
                if (!string.Equals(hereFull, plugins.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    problems.Add(KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_path", here));
            }

            List<string> old = new List<string>();
            foreach (string folder in OldFolders)
                if (System.IO.Directory.Exists(System.IO.Path.Combine(gameRoot, folder))
                    || System.IO.Directory.Exists(System.IO.Path.Combine(System.IO.Path.Combine(gameRoot, "MarsScienceLab"), folder)))
                    old.Add(folder);
            // All leftover folders are reported in one message, separated by commas.
            if (old.Count > 0) problems.Add(KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_old", String.Join(", ", old.ToArray())));

            // Any version other than 1.12 is reported; the revision is only shown, never checked.
            if (Versioning.version_major != 1 || Versioning.version_minor != 12)
                problems.Add(KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Dep_ksp", Versioning.version_major + "." + Versioning.version_minor + "." + Versioning.Revision));
        }
    }
}
