/*
 * Places a component part on a mount node of the stage named by parentPart, turned by that node's
 * rotation from mounts, and points the part's decoupler at the node it actually hangs by. In the
 * editor, Snap runs on attach, one frame after start, when the offset or rotate tools move the
 * part, and for each symmetry counterpart. A stack drop on a stage node without a mount first
 * hands the part to a nearby free mount node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using KSP.UI.Screens;

namespace MSLAeroshell
{
    public class ModuleMSLComponentMount : PartModule
    {
        /// <summary>
        /// The reach in stage-local space, at a rescaleFactor of 1, within which a stack drop may
        /// pass to a mount node.
        /// </summary>
        const float StackRedirect = 0.05f;

        [KSPField]
        public string parentPart = "";

        /// <summary>
        /// Comma-separated entries, each a node id, a colon and four numbers x y z w for the
        /// rotation relative to the stage, as in "top: 0 0 0 1".
        /// </summary>
        [KSPField]
        public string mounts = "";

        /// <summary>
        /// The world distance within which a surface-attached part is drawn to a free mount; zero
        /// or less turns this off.
        /// </summary>
        [KSPField]
        public float snapRadius;

        [KSPField]
        public bool decouplerFollowsAttachment;

        /// <summary>
        /// Found by reflection and may be null; then only explosiveNodeID is set.
        /// </summary>
        static readonly FieldInfo explosiveNode = typeof(ModuleDecouplerBase).GetField("explosiveNode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        Dictionary<string, Quaternion> table;

        Dictionary<string, Quaternion> Table
        {
            get
            {
                // Parsed once and cached, so later changes to mounts are not read. An entry
                // without exactly one colon or without four numbers is skipped, and a number that
                // float.Parse rejects throws.
                if (table != null) return table;

                table = new Dictionary<string, Quaternion>();
                foreach (string pair in mounts.Split(','))
                {
                    string[] sides = pair.Split(':');
                    if (sides.Length != 2) continue;

                    string[] nums = sides[1].Trim().Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                    if (nums.Length != 4) continue;

                    float[] parts = new float[4];
                    for (int i = 0; i < 4; i++) parts[i] = float.Parse(nums[i], CultureInfo.InvariantCulture);
                    table[sides[0].Trim()] = new Quaternion(parts[0], parts[1], parts[2], parts[3]);
                }
                return table;
            }
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);

            FollowAttachment();

            if (!HighLogic.LoadedSceneIsEditor) return;

            part.OnEditorAttach += Attached;
            GameEvents.onEditorPartEvent.Add(PartEvent);
            StartCoroutine(SnapLoaded());
        }

        void OnDestroy()
        {
            if (part != null) part.OnEditorAttach -= Attached;
            GameEvents.onEditorPartEvent.Remove(PartEvent);
        }

        IEnumerator SnapLoaded()
        {
            yield return null;
            Snap();
            FollowAttachment();
        }

        void PartEvent(ConstructionEventType type, Part p)
        {
            // Events for other parts, or for this part while it is held, are ignored.
            if (p != part || EditorLogic.SelectedPart == part) return;

            if (type == ConstructionEventType.PartOffsetting
                || type == ConstructionEventType.PartOffset
                || type == ConstructionEventType.PartRotating
                || type == ConstructionEventType.PartRotated)
            {
                // A part on a mount node is put back into its mounted pose after any tool offset
                // or rotation.
                Snap();
                SnapCounterparts();
            }
        }

        void Attached()
        {
            Snap();
            FollowAttachment();
            SnapCounterparts();
        }

        void SnapCounterparts()
        {
            foreach (Part other in part.symmetryCounterparts)
            {
                ModuleMSLComponentMount counterpart = other.FindModuleImplementing<ModuleMSLComponentMount>();
                if (counterpart != null)
                {
                    counterpart.Snap();
                    counterpart.FollowAttachment();
                }
            }
        }

        bool OnStage(Part p)
        {
            // parentPart uses underscores where the part name has dots, so "a_b" names part "a.b".
            return p != null && p.partInfo != null && p.partInfo.name == parentPart.Replace('_', '.');
        }

        // the part hangs on the given part by its own surface attach node
        bool SurfaceAttached(Part p)
        {
            return part.srfAttachNode != null && part.srfAttachNode.attachedPart == p;
        }

        public void Snap()
        {
            Part parent = part.parent;
            if (!OnStage(parent)) return;

            AttachNode node = parent.FindAttachNodeByPart(part);
            Quaternion offset;

            if (node == null || !Table.TryGetValue(node.id, out offset))
            {
                // Dropped on a node that has no mount, or on the plain side of the stage:
                // move to the closest mount node that is free.
                AttachNode free = node != null && !SurfaceAttached(parent)
                    ? FreeMountAt(parent, node) : null;

                if (free != null)
                {
                    // the part leaves the node it was dropped on and takes the free mount
                    if (node != null)
                    {
                        node.attachedPart = null;
                        node.attachedPartId = 0;
                    }
                    free.attachedPart = part;
                    free.attachedPartId = part.flightID;
                    node = free;
                }
                else if (snapRadius <= 0f || !SurfaceAttached(parent) || (node = FreeMountNear(parent)) == null)
                {
                    // Reached when a stack drop finds no nearby free mount, or a surface-attached
                    // part has snapRadius off or no free mount within it.
                    return;
                }

                offset = Table[node.id];
            }

            // the part's own node that joins it to the stage is placed on the mount node
            AttachNode target = SurfaceAttached(parent) ? part.srfAttachNode : part.FindAttachNodeByPart(parent);
            // For example, with target at (0, -0.5, 0), an identity rotation and the mount node at
            // world (1, 2, 0), the part's origin goes to (1, 2.5, 0), which puts its own node on
            // the mount.
            Vector3 targetPos = target != null ? target.position : Vector3.zero;

            Quaternion rot = parent.transform.rotation * offset;
            part.transform.rotation = rot;
            part.transform.position = parent.transform.TransformPoint(node.position) - rot * targetPos;

            // The editor's extra offset and rotation are cleared, and the new pose is stored as
            // the base pose relative to the stage.
            part.attPos = Vector3.zero;
            part.attRotation = Quaternion.identity;
            part.attPos0 = parent.transform.InverseTransformPoint(part.transform.position);
            part.attRotation0 = offset;
        }

        // closest free mount node on the stage within a short reach of the node the
        // part sits on, never that node itself
        AttachNode FreeMountAt(Part p, AttachNode on)
        {
            AttachNode best = null;
            // At a rescaleFactor of 1.25 the reach is 0.0625, measured between node positions in
            // stage-local space; a node held by this part counts as free.
            float bestDist = StackRedirect * p.rescaleFactor;

            foreach (string id in Table.Keys)
            {
                AttachNode n = p.FindAttachNode(id);

                if (n == null || n == on || (n.attachedPart != null && n.attachedPart != part))
                    continue;

                float dist = (n.position - on.position).magnitude;

                if (dist < bestDist)
                {
                    best = n;
                    bestDist = dist;
                }
            }

            return best;
        }

        AttachNode FreeMountNear(Part p)
        {
            AttachNode best = null;
            // Only a node strictly closer than snapRadius, and then closer than the best so far,
            // is kept.
            float bestDist = snapRadius;

            foreach (string id in Table.Keys)
            {
                AttachNode n = p.FindAttachNode(id);

                if (n == null || (n.attachedPart != null && n.attachedPart != part))
                    continue;

                Vector3 worldPos = p.transform.TransformPoint(n.position);

                // a mount node that another child of the stage already sits on is taken
                bool sameSpot = false;

                foreach (Part c in p.children)
                {
                    // Another child whose origin lies within 0.01 of the node's world position is
                    // taken to sit on it.
                    if (c != part && (c.transform.position - worldPos).sqrMagnitude < 0.0001f)
                    {
                        sameSpot = true;
                        break;
                    }
                }

                float dist = (part.transform.position - worldPos).magnitude;

                if (sameSpot || !(dist < bestDist)) continue;

                best = n;
                bestDist = dist;
            }

            return best;
        }

        // A decoupler on the part fires at the node the part is actually attached by.
        public void FollowAttachment()
        {
            if (!decouplerFollowsAttachment || part.parent == null) return;

            ModuleDecouplerBase d = part.FindModuleImplementing<ModuleDecouplerBase>();
            if (d == null) return;

            AttachNode node = SurfaceAttached(part.parent) ? part.srfAttachNode : part.FindAttachNodeByPart(part.parent);
            if (node == null) return;

            // A surface attachment is named "srf", and a stack attachment by its node id.
            d.explosiveNodeID = ReferenceEquals(node, part.srfAttachNode) ? "srf" : node.id;
            if (explosiveNode != null) explosiveNode.SetValue(d, node);
        }
    }
}
