/*
 * Does two jobs for this part. In the editor, when the part is attached, it finds the parent
 * attach node it sits on, switches the part to the variant that mountVariants pairs with that node
 * id, repeats this on symmetry counterparts and fires the ship-modified event. When poseTransform
 * and variantPoses are both set, it finds every model transform with that name and writes each one
 * a stored local pose for the selected variant. Poses are written at start, again after start
 * finishes, and whenever a variant is applied to this part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MSLSkyCrane
{
    // Picks the part variant that matches the parent attach node it's
    // mounted on, from mountVariants ("nodeId: variant, ...").
    //
    // Also applies per-variant pose overrides to the transforms named
    // poseTransform, from variantPoses. Each pose is a stored
    // localPosition/localRotation.
    public class ModuleMSLMLEMount : PartModule
    {
        [KSPField] public string mountVariants = "";
        [KSPField] public string poseTransform = "";
        // "name: x y z qx qy qz qw; ... | name: ..."
        [KSPField] public string variantPoses = "";

        /// <summary>
        /// Filled only when both pose fields are non-empty; staying null also tells OnDestroy that
        /// no onVariantApplied handler was added.
        /// </summary>
        Transform[] poseTs;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (HighLogic.LoadedSceneIsEditor)
                part.OnEditorAttach += Match;
            if (poseTransform != "" && variantPoses != "")
            {
                poseTs = part.FindModelTransforms(poseTransform);
                GameEvents.onVariantApplied.Add(OnVariantApplied);
                ApplyPoses();
            }
        }

        public override void OnStartFinished(StartState state)
        {
            base.OnStartFinished(state);
            ApplyPoses();
        }

        void OnDestroy()
        {
            if (part != null) part.OnEditorAttach -= Match;
            if (poseTs != null)
                GameEvents.onVariantApplied.Remove(OnVariantApplied);
        }

        void OnVariantApplied(Part p, PartVariant v)
        {
            if (p == part) ApplyPoses(v != null ? v.Name : null);
        }

        public void ApplyPoses(string variant = null)
        {
            if (poseTs == null || poseTs.Length == 0) return;
            // With no name passed in, the currently selected variant is used; if there is no
            // variant module or no selection, nothing is posed.
            if (variant == null)
            {
                var mv = part.FindModuleImplementing<ModulePartVariants>();
                if (mv == null || mv.SelectedVariant == null) return;
                variant = mv.SelectedVariant.Name;
            }
            foreach (string set in variantPoses.Split('|'))
            {
                int colon = set.IndexOf(':');
                // Only the first set whose trimmed name equals the variant is used; for example,
                // with "A: ... | B: ..." and variant B, set A is skipped.
                if (colon < 0 || set.Substring(0, colon).Trim() != variant) continue;
                var poses = set.Substring(colon + 1).Split(';');
                // Poses are matched to transforms by index, so a count mismatch logs a warning and
                // leaves every transform unchanged.
                if (poses.Length != poseTs.Length)
                {
                    Debug.LogWarning(string.Format(
                        "[MSL] {0}: {1} poses for {2} {3} transforms",
                        part.partInfo.name, poses.Length, poseTs.Length,
                        poseTransform));
                    break;
                }
                for (int i = 0; i < poses.Length; i++)
                {
                    // Each pose is seven numbers split on single spaces: position x y z, then
                    // quaternion x y z w. A doubled space yields an empty field, which float.Parse
                    // rejects.
                    var f = poses[i].Trim().Split(' ');
                    var v = new float[7];
                    for (int k = 0; k < 7; k++)
                        v[k] = float.Parse(f[k], CultureInfo.InvariantCulture);
                    poseTs[i].localPosition = new Vector3(v[0], v[1], v[2]);
                    poseTs[i].localRotation = new Quaternion(v[3], v[4], v[5], v[6]);
                }
                break;
            }
        }

        public string VariantFor(string nodeId)
        {
            foreach (string entry in mountVariants.Split(','))
            {
                string[] kv = entry.Split(':');
                // An entry counts only with exactly one colon and an exact trimmed node id match;
                // with no match the caller gets null.
                if (kv.Length == 2 && kv[0].Trim() == nodeId)
                    return kv[1].Trim();
            }
            return null;
        }

        void Match()
        {
            if (part.parent == null) return;
            var atn = part.parent.FindAttachNodeByPart(part);
            string want = atn != null ? VariantFor(atn.id) : null;
            var mv = part.FindModuleImplementing<ModulePartVariants>();
            // Nothing changes when the node maps to no variant, the part has no variant module, or
            // the wanted variant is already selected.
            if (want == null || mv == null || mv.SelectedVariant == null ||
                mv.SelectedVariant.Name == want)
                return;
            mv.SetVariant(want);
            ApplyPoses(want);
            // Symmetry counterparts are matched too.
            foreach (Part s in part.symmetryCounterparts)
            {
                var m = s.FindModuleImplementing<ModuleMSLMLEMount>();
                if (m != null) m.Match();
            }
            if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }
    }
}
