/*
 * Parents a part's transform under a mount transform, places it at mountPosition, and switches
 * between mesh variants inside its model. Variants come from variantModels and are chosen from the
 * stock variant module or, in the editor, from nodeVariants by the attach node the part sits on. A
 * wheel renames its top transform to a per-node link name while mounted. LateUpdate watches for
 * parent changes: it pulls the part back from the mount, restores the prefab layout through Rest,
 * marks the old and new parents' rigs dirty, and rematches the variant. Once mounted, Place
 * reapplies the pose every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MSLCuriosity
{
    // A mesh module on a swappable Curiosity part, the arm, the mast or a wheel.
    public class ModuleCuriosityComponent : PartModule
    {
        /// <summary>
        /// Name of the top transform under the active model; "Wheel" makes the part a wheel, and
        /// empty means it has no top.
        /// </summary>
        [KSPField]
        public string link = "";
        [KSPField]
        public Vector3 mountPosition = Vector3.zero;
        /// <summary>
        /// Comma-separated "name:stem" pairs; fewer than two valid pairs leaves the part without
        /// variants.
        /// </summary>
        [KSPField]
        public string variantModels = "";
        /// <summary>
        /// Comma-separated "nodeId:variant" pairs, where node ids are link names with underscores
        /// removed.
        /// </summary>
        [KSPField]
        public string nodeVariants = "";

        // Surface poses per LINK name, read once from the rig's config.
        private static readonly Dictionary<string, KeyValuePair<Vector3, Quaternion>> poses =
            new Dictionary<string, KeyValuePair<Vector3, Quaternion>>();

        private string[] variantNames;
        private string[] variantStems;
        private string activeVariant;
        private Transform mount;
        /// <summary>
        /// Parent as of the last check, compared in LateUpdate to detect detaching or reattaching.
        /// </summary>
        private Part seen;
        /// <summary>
        /// Every transform under "model" at start, inactive ones included, kept so they can be
        /// restored in Rest and cleaned up in OnDestroy even after leaving the part.
        /// </summary>
        private Transform[] owned;
        /// <summary>
        /// Link name the wheel's top currently carries, or null while it still has its default name
        /// "Wheel".
        /// </summary>
        private string Named;
        /// <summary>
        /// Prefab transforms matched index for index with owned, or null when the two counts
        /// differ.
        /// </summary>
        private Transform[] rest;

        public bool IsWheel
        {
            get { return link == "Wheel"; }
        }

        // The link this part stands for; a wheel takes it from the node it sits on,
        // or from the nearest free wheel node of its parent.
        public string Instance
        {
            get
            {
                if (!IsWheel)
                    return link;
                if (part.parent == null)
                    return null;
                // A node id such as "WheelAB" maps to the link "Wheel_AB".
                AttachNode node = part.parent.FindAttachNodeByPart(part);
                if (node != null && IsWheelNode(node.id))
                    return WheelLink(node.id);
                // Fallback when the part is not on a wheel node: pick the closest wheel node by
                // squared distance in the parent's local space, skipping nodes held by another
                // part.
                float best = float.MaxValue;
                string bestId = null;
                Vector3 local = part.parent.transform.InverseTransformPoint(part.transform.position);
                foreach (AttachNode candidate in part.parent.attachNodes)
                {
                    if (!IsWheelNode(candidate.id))
                        continue;
                    if (candidate.attachedPart != null && candidate.attachedPart != part)
                        continue;
                    float distance = (candidate.position - local).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        bestId = candidate.id;
                    }
                }
                return bestId != null ? WheelLink(bestId) : null;
            }
        }

        private static bool IsWheelNode(string id)
        {
            return id.Length == 7 && id.StartsWith("Wheel");
        }

        private static string WheelLink(string id)
        {
            return "Wheel_" + id.Substring(5);
        }

        public Transform Top
        {
            get
            {
                if (link == "")
                    return null;
                Transform model = ActiveModel();
                if (model == null)
                    return null;
                // While mounted, a wheel's top has been renamed to its instance, so it is searched
                // for under that name.
                string name = IsWheel ? (Named ?? "Wheel") : link;
                return Find(model, name);
            }
        }

        /// <summary>
        /// Depth-first pre-order search, including t itself; the first match wins.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name)
                return t;
            foreach (Transform child in t)
            {
                Transform found = Find(child, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        private void ParseVariants()
        {
            // Once variantNames is set, later calls do nothing, so the field is parsed only once.
            if (variantNames != null || string.IsNullOrEmpty(variantModels))
                return;
            List<string> names = new List<string>();
            List<string> stems = new List<string>();
            foreach (string entry in variantModels.Split(','))
            {
                string[] pair = entry.Split(':');
                // Entries without exactly one colon are skipped.
                if (pair.Length == 2)
                {
                    names.Add(pair[0].Trim());
                    stems.Add(pair[1].Trim());
                }
            }
            if (names.Count > 1)
            {
                variantNames = names.ToArray();
                variantStems = stems.ToArray();
            }
        }

        /// <summary>
        /// Prefers the first child whose name contains the stem; failing that, it picks by
        /// position, but only when the model has exactly one child per variant.
        /// </summary>
        private Transform VariantModel(Transform model, int index)
        {
            foreach (Transform child in model)
            {
                if (child.name.IndexOf(variantStems[index], StringComparison.Ordinal) >= 0)
                    return child;
            }
            if (model.childCount != variantNames.Length)
                return null;
            return model.GetChild(index);
        }

        private Transform ActiveModel()
        {
            Transform model = part.transform.Find("model");
            if (model == null || variantNames == null)
                return model;
            // An unknown activeVariant, or one with no matching child, falls back to the whole
            // model.
            int index = Array.IndexOf(variantNames, activeVariant);
            Transform variant = index >= 0 ? VariantModel(model, index) : null;
            return variant != null ? variant : model;
        }

        private string VariantFor(string nodeId)
        {
            foreach (string entry in nodeVariants.Split(','))
            {
                string[] pair = entry.Split(':');
                if (pair.Length == 2 && pair[0].Trim() == nodeId)
                    return pair[1].Trim();
            }
            return null;
        }

        private void ApplyVariant(string v)
        {
            ParseVariants();
            if (variantNames == null || v == null)
                return;
            int index = Array.IndexOf(variantNames, v);
            if (index < 0)
                return;
            Transform model = part.transform.Find("model");
            if (model == null)
                return;
            // Top has to be read before activeVariant changes, because it searches the old
            // variant's model for the renamed wheel top.
            bool changed = v != activeVariant;
            Transform renamed = changed && IsWheel && Named != null ? Top : null;
            activeVariant = v;
            // Only the selected child stays active; children that match no variant are left
            // unchanged.
            for (int n = 0; n < variantNames.Length; n++)
            {
                Transform variant = VariantModel(model, n);
                if (variant != null)
                    variant.gameObject.SetActive(n == index);
            }
            if (!changed)
                return;
            // The old top gets its default name back, and Mount runs again so the newly active top
            // takes the instance name.
            if (renamed != null)
            {
                renamed.name = "Wheel";
                Named = null;
                if (mount != null)
                    Mount(mount);
            }
            Notify(part.parent);
        }

        private void OnVariantApplied(Part p, PartVariant v)
        {
            // The event fires for every part, so it is filtered to this one.
            if (p == part && v != null)
                ApplyVariant(v.Name);
        }

        private void MatchNode()
        {
            if (variantNames == null || part.parent == null)
                return;
            string instance = Instance;
            // "Wheel_AB" becomes "WheelAB" to match the ids used in nodeVariants.
            string variant = instance != null ? VariantFor(instance.Replace("_", "")) : null;
            if (variant == null || variant == activeVariant)
                return;
            ModulePartVariants variants = part.FindModuleImplementing<ModulePartVariants>();
            if (variants != null)
            {
                // The stock module is switched first, and only when its selection differs, then
                // the meshes are applied directly and the editor is told the ship changed.
                if (variants.SelectedVariant == null || variants.SelectedVariant.Name != variant)
                    variants.SetVariant(variant);
            }
            ApplyVariant(variant);
            if (EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // Runs only during game loading, so the prefab shows the first variant.
            if (HighLogic.LoadedScene != GameScenes.LOADING)
                return;
            ParseVariants();
            if (variantNames != null)
            {
                // Clearing activeVariant makes ApplyVariant treat this as a change, which notifies
                // the parent rig.
                activeVariant = null;
                ApplyVariant(variantNames[0]);
            }
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            ParseVariants();
            if (variantNames != null)
            {
                ModulePartVariants variants = part.FindModuleImplementing<ModulePartVariants>();
                activeVariant = null;
                // The stock module's saved selection is preferred, and the first variant is used
                // when there is none.
                ApplyVariant(variants != null && variants.SelectedVariant != null ? variants.SelectedVariant.Name : variantNames[0]);
                // Subscribed only when variants exist, matching the same condition on removal in
                // OnDestroy.
                GameEvents.onVariantApplied.Add(OnVariantApplied);
            }
            Transform model = part.transform.Find("model");
            // Captured after the variant is applied, so renaming and restoring act on the current
            // hierarchy.
            owned = model != null ? model.GetComponentsInChildren<Transform>(true) : new Transform[0];
            Transform prefabModel = part.partInfo != null && part.partInfo.partPrefab != null
                ? part.partInfo.partPrefab.transform.Find("model") : null;
            Transform[] prefabOwned = prefabModel != null ? prefabModel.GetComponentsInChildren<Transform>(true) : null;
            // Restoring pairs transforms by index, which needs the same hierarchy order, so a
            // count mismatch disables it.
            rest = prefabOwned != null && prefabOwned.Length == owned.Length ? prefabOwned : null;
            if (mount == null)
                Rest();
            seen = part.parent;
            Notify(seen);
        }

        // Returns the model to the prefab's layout in the editor, with the link
        // placed at its surface pose.
        private void Rest()
        {
            // mount and Named are cleared in every scene; the layout is reset only in the editor.
            mount = null;
            Named = null;
            if (!HighLogic.LoadedSceneIsEditor)
                return;
            if (rest != null)
            {
                for (int n = 0; n < owned.Length; n++)
                {
                    Transform current = owned[n];
                    Transform prefab = rest[n];
                    // Transforms that have moved out of the part's hierarchy are left alone.
                    if (current == null || prefab == null || !current.IsChildOf(part.transform))
                        continue;
                    // Restoring the name also undoes a wheel's renaming.
                    current.name = prefab.name;
                    current.localPosition = prefab.localPosition;
                    current.localRotation = prefab.localRotation;
                    current.localScale = prefab.localScale;
                }
            }
            // Only non-wheel links move to a surface pose; wheels keep the prefab's pose.
            if (link != "" && !IsWheel)
            {
                Transform top = Top;
                Vector3 position;
                Quaternion rotation;
                if (top != null && SurfacePose(link, out position, out rotation))
                {
                    top.localPosition = position;
                    top.localRotation = rotation;
                }
            }
        }

        /// <summary>
        /// Scans every loaded part config for a ModuleCuriosityRig MODULE with a LINK of this name
        /// that has both a position and a rotation. The inner break exits only one loop, so the
        /// found flag skips the rest.
        /// </summary>
        private static bool SurfacePose(string name, out Vector3 p, out Quaternion q)
        {
            KeyValuePair<Vector3, Quaternion> pose;
            if (!poses.TryGetValue(name, out pose))
            {
                bool found = false;
                if (PartLoader.LoadedPartsList != null)
                {
                    foreach (AvailablePart ap in PartLoader.LoadedPartsList)
                    {
                        if (found || ap == null || ap.partConfig == null)
                            continue;
                        foreach (ConfigNode module in ap.partConfig.GetNodes("MODULE"))
                        {
                            if (found || module.GetValue("name") != "ModuleCuriosityRig")
                                continue;
                            foreach (ConfigNode linkNode in module.GetNodes("LINK"))
                            {
                                if (linkNode.GetValue("name") == name && linkNode.HasValue("position") && linkNode.HasValue("rotation"))
                                {
                                    pose = new KeyValuePair<Vector3, Quaternion>(
                                        ConfigNode.ParseVector3(linkNode.GetValue("position")),
                                        ConfigNode.ParseQuaternion(linkNode.GetValue("rotation")));
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Failures are not cached.
                if (!found)
                {
                    p = Vector3.zero;
                    q = Quaternion.identity;
                    return false;
                }
                poses[name] = pose;
            }
            p = pose.Key;
            q = pose.Value;
            return true;
        }

        public void Mount(Transform at)
        {
            // For a wheel, the top is renamed to its link name so it can be found by that name
            // while mounted.
            mount = at;
            if (IsWheel)
            {
                Transform top = Top;
                string instance = Instance;
                if (top != null && instance != null)
                {
                    top.name = instance;
                    Named = instance;
                }
            }
            Place();
        }

        private void Place()
        {
            if (mount == null)
                return;
            if (part.transform.parent != mount)
                part.transform.SetParent(mount, false);
            part.transform.localPosition = mountPosition;
            part.transform.localRotation = Quaternion.identity;
            Part holder = mount.GetComponentInParent<Part>();
            // This cancels the holder's scale: a rescaleFactor of 1.25 gives a local scale of 0.8.
            // The 0.0001 floor prevents division by zero, and the part itself as holder gives 1.
            float scale = holder != null && holder != part ? Mathf.Max(holder.rescaleFactor, 0.0001f) : 1f;
            part.transform.localScale = Vector3.one / scale;
        }

        public void LateUpdate()
        {
            if (part.parent != seen)
            {
                Part previous = seen;
                seen = part.parent;
                if (mount != null)
                {
                    Transform parentTransform = part.parent != null ? part.parent.transform : null;
                    // The transform is moved back under the parent only if it is still inside the
                    // mount, and it keeps its world pose.
                    if (part.transform.parent != parentTransform && part.transform.IsChildOf(mount))
                        part.transform.SetParent(parentTransform, true);
                    // Out of the mount, the compensating scale from Place no longer applies.
                    if (!part.transform.IsChildOf(mount))
                        part.transform.localScale = Vector3.one;
                }
                // Rest clears mount, so Place does nothing until Mount is called again.
                Rest();
                Notify(previous);
                Notify(seen);
                if (HighLogic.LoadedSceneIsEditor)
                    MatchNode();
                return;
            }
            // While mounted, the pose is reapplied every frame, overriding any other movement.
            Place();
        }

        private static void Notify(Part p)
        {
            if (p == null)
                return;
            ModuleCuriosityRig rig = p.FindModuleImplementing<ModuleCuriosityRig>();
            if (rig != null)
                rig.MarkDirty();
        }

        public void OnDestroy()
        {
            if (variantNames != null)
                GameEvents.onVariantApplied.Remove(OnVariantApplied);
            if (owned != null)
            {
                foreach (Transform t in owned)
                {
                    // Transforms left in another hierarchy are not removed with this part's own,
                    // so they are destroyed here.
                    if (t != null && !t.IsChildOf(part.transform))
                        Destroy(t.gameObject);
                }
            }
            Notify(seen);
        }
    }
}
