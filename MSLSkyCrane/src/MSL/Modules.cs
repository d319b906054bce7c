/*
 * Finds part modules by their moduleName and locates the part that carries a parachute module. The
 * search checks the given part first and then only its direct children.
 */
using System;
using UnityEngine;

namespace MSL
{
    internal static class Modules
    {
        internal static PartModule Named(Part part, string name)
        {
            // A null part or an empty name returns null instead of searching.
            if (part == null || String.IsNullOrEmpty(name)) return null;
            var modules = part.Modules;
            // Returns the first match in module order, skipping null entries.
            for (int i = 0; i < modules.Count; i++)
                if (modules[i] != null && modules[i].moduleName == name)
                    return modules[i];
            return null;
        }

        // the chute may be sitting in a small utility part kept between the pod and the decelerator
        internal static Part ChutePart(Part part)
        {
            if (part == null) return null;
            if (HasChute(part)) return part;
            for (int i = 0; i < part.children.Count; i++)
                if (HasChute(part.children[i])) return part.children[i];
            return null;
        }

        private static bool HasChute(Part p)
        {
            // Either of the two module names counts as a chute.
            return p != null && (Named(p, "RealChuteModule") != null || Named(p, "ModuleMSLParachute") != null);
        }
    }
}
