using System;
using System.Collections.Generic;
using UnityEngine;

namespace MSLAeroshell
{
    // Turns the editor icons of the backshell and the parachute half a turn
    // about the centre of their visible meshes and hides the canopy mesh in
    // the icon.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class MSLPartIcons : MonoBehaviour
    {
        /// <summary>
        /// Internal part names with dots, as getPartInfoByName expects.
        /// </summary>
        static readonly string[] Flip = { "MSL.Backshell", "MSL.AS.Parachute" };
        // Transforms that are not drawn in the icon.
        static readonly string[] HideInIcon = { "MSL_DGB_canopy" };

        void Start()
        {
            // Registered once per game because the icon prefabs persist. A second half turn would
            // undo the first.
            foreach (string name in Flip)
            {
                AvailablePart info = PartLoader.getPartInfoByName(name);
                if (info == null || info.iconPrefab == null)
                {
                    Debug.LogWarning("[MSL] icon flip: no icon for " + name);
                    continue;
                }
                Transform root = info.iconPrefab.transform;
                // Hidden before the bounds are taken, so the canopy does not shift the pivot.
                // Inactive transforms are searched too, and the root is never hidden.
                foreach (Transform t in info.iconPrefab.GetComponentsInChildren<Transform>(true))
                    if (t != root && Array.IndexOf(HideInIcon, t.name) >= 0)
                        t.gameObject.SetActive(false);
                bool any = false;
                // The first corner starts the bounds, so the icon's origin is not included by
                // default.
                Bounds b = default(Bounds);
                // Bounds of the meshes with an enabled renderer, in the icon's
                // own coordinates.
                foreach (MeshFilter filter in info.iconPrefab.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (filter.sharedMesh == null) continue;
                    MeshRenderer r = filter.GetComponent<MeshRenderer>();
                    if (r == null || !r.enabled) continue;
                    Bounds m = filter.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0-2 of i pick the sign per axis, giving the eight corners of the
                        // mesh box. Each corner is transformed on its own, so rotated children
                        // still give correct bounds.
                        Vector3 c = m.center + Vector3.Scale(m.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = root.InverseTransformPoint(filter.transform.TransformPoint(c));
                        if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                        else b.Encapsulate(p);
                    }
                }
                if (!any)
                {
                    Debug.LogWarning("[MSL] icon flip: no meshes in " + name);
                    continue;
                }
                // Turn every child half a turn about the local forward axis
                // through the centre of the bounds.
                Vector3 pivot = root.TransformPoint(b.center);
                // Only the direct children are turned, so the root's own transform stays as it is.
                Vector3 axis = root.TransformDirection(Vector3.forward);
                List<Transform> children = new List<Transform>();
                foreach (Transform child in root) children.Add(child);
                foreach (Transform child in children)
                    child.RotateAround(pivot, axis, 180);
                Debug.Log("[MSL] icon flip: " + name + " turned 180 deg about " + b.center.ToString("F3"));
            }
        }
    }

    // Adds a parachute entry to the editor part info of the canopy part when
    // no parachute module provides one.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class MSLPartCategory : MonoBehaviour
    {
        static readonly string[] Parachutes = { "MSL.AS.Parachute" };

        void Start()
        {
            foreach (string name in Parachutes)
            {
                AvailablePart info = PartLoader.getPartInfoByName(name);
                if (info == null)
                {
                    Debug.LogWarning("[MSL] parachute category: no part " + name);
                    continue;
                }
                // Skipped when a Parachute or RealChute entry already exists, so no part ever
                // shows two.
                if (info.moduleInfos.Exists(delegate(AvailablePart.ModuleInfo m) { return m.moduleName == "Parachute" || m.moduleName == "RealChute"; }))
                    continue;
                info.moduleInfos.Add(new AvailablePart.ModuleInfo {
                    moduleName = "Parachute",
                    moduleDisplayName = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_Parachute_info_title"),
                    info = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_Parachute_info") });
            }
        }
    }
}
