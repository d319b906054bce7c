/*
 * In flight, keeps three line renderers stretched between anchor transforms and a point on the
 * canopy, shown only while the canopy is out, and fades the canopy's emissive glow as the sun
 * sets. OnStart looks up the canopy, lid, anchors and emissive materials and builds the lines.
 * LateUpdate then decides visibility each frame, calls Daylight while the canopy is shown and sets
 * both line ends. OnDestroy removes the objects and materials this module created.
 */
using MSL.Localization;
using UnityEngine;

namespace MSLAeroshell
{
    // Draws three riser lines from the parachute anchors to a fitting on the
    // canopy, and dims the canopy's emissive colour on the night side.
    public class ModuleMSLParachuteRisers : PartModule
    {
        [KSPField] public string canopyName = "MSL_DGB_canopy";
        // Height of the riser fitting along the canopy's Z axis.
        [KSPField] public float fittingZ = 1.349f;
        /// <summary>
        /// Slot r holds parachuteAnchor_(r+1) from this part or, failing that, from its parent; a
        /// null slot keeps that riser hidden.
        /// </summary>
        Transform[] anchors = new Transform[3];
        LineRenderer[] lines = new LineRenderer[3];
        Material rope;
        Transform canopy, lid;
        Renderer[] canopyRenderers;
        /// <summary>
        /// Per-renderer material copies, left null for renderers without _EmissiveColor;
        /// canopyEmission holds each copy's starting colour.
        /// </summary>
        Material[] canopyMaterials;
        Color[] canopyEmission;
        /// <summary>
        /// Starts outside the 0..1 range, so the first Daylight call always writes the colours.
        /// </summary>
        float daylight = -1f;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (!HighLogic.LoadedSceneIsFlight) return;

            canopy = part.FindModelTransform(canopyName);
            lid = part.FindModelTransform("PCC_Lid");
            if (canopy != null) canopyRenderers = canopy.GetComponentsInChildren<Renderer>(true);
            if (canopyRenderers != null)
            {
                canopyMaterials = new Material[canopyRenderers.Length];
                canopyEmission = new Color[canopyRenderers.Length];
                for (int i = 0; i < canopyRenderers.Length; i++)
                    if (canopyRenderers[i].sharedMaterial != null
                        && canopyRenderers[i].sharedMaterial.HasProperty("_EmissiveColor"))
                    {
                        // Reading .material gives this renderer its own material copy, so dimming
                        // does not reach other renderers sharing the material; OnDestroy destroys
                        // these copies.
                        canopyMaterials[i] = canopyRenderers[i].material;
                        canopyEmission[i] = canopyMaterials[i].GetColor("_EmissiveColor");
                    }
            }
            // A 1x1 texture gives the ropes one flat colour.
            rope = new Material(Shader.Find("KSP/Diffuse"));
            var weave = new Texture2D(1, 1);
            weave.SetPixel(0, 0, new Color(0.27f, 0.25f, 0.21f));
            weave.Apply();
            rope.mainTexture = weave;

            for (int r = 0; r < 3; r++)
            {
                anchors[r] = part.FindModelTransform("parachuteAnchor_" + (r + 1));
                if (anchors[r] == null && part.parent != null)
                    anchors[r] = part.parent.FindModelTransform("parachuteAnchor_" + (r + 1));

                var holder = new GameObject("MSL parachute riser " + (r + 1));
                // Parented to the part's transform so the line objects go with it, while the
                // endpoints are still set in world space each frame.
                holder.transform.SetParent(transform, false);
                lines[r] = holder.AddComponent<LineRenderer>();
                lines[r].useWorldSpace = true;
                lines[r].sharedMaterial = rope;
                lines[r].positionCount = 2;
                lines[r].startWidth = lines[r].endWidth = 0.009f;
                lines[r].numCapVertices = 4;
                // Stays hidden until LateUpdate finds the lid gone and the canopy visible.
                lines[r].enabled = false;
            }
        }

        void LateUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || canopy == null)
            {
                foreach (LineRenderer l in lines) if (l != null) l.enabled = false;
                return;
            }
            // Risers show once the lid is gone and a canopy renderer is visible.
            bool show = (lid == null || !lid.gameObject.activeInHierarchy);
            bool canopyShown = false;
            if (canopyRenderers != null)
            {
                foreach (Renderer canopyRenderer in canopyRenderers)
                    if (canopyRenderer != null && canopyRenderer.enabled
                        && canopyRenderer.gameObject.activeInHierarchy)
                    { canopyShown = true; break; }
            }
            show &= canopyShown;
            // Emission is updated only while a canopy renderer is shown.
            if (canopyShown) Daylight();
            for (int r = 0; r < 3; r++)
            {
                if (lines[r] == null) continue;
                lines[r].enabled = show && anchors[r] != null;
                if (lines[r].enabled)
                {
                    lines[r].SetPosition(0, anchors[r].position);
                    lines[r].SetPosition(1, FittingPosition);
                }
            }
        }

        // Scales the canopy's emissive colour by how far the sun is above the
        // local horizon, fading out between +0.1 and -0.05 of the sun's
        // elevation cosine.
        void Daylight()
        {
            if (canopyMaterials == null || Planetarium.fetch == null || vessel == null) return;
            Vector3d radial = transform.position - vessel.mainBody.position;
            Vector3d up = radial.normalized;
            Vector3d sun = (Planetarium.fetch.Sun.position - transform.position).normalized;
            // This is the dot of local up and the sun direction: 0.1 or more gives 1, -0.05 or
            // less gives 0, and 0.025 gives 0.5.
            float c = Mathf.Clamp01(((float)Vector3d.Dot(up, sun) + 0.05f) / 0.15f);
            // Changes below 0.01 are skipped, so the materials are not rewritten every frame.
            if (Mathf.Abs(c - daylight) < 0.01f) return;
            daylight = c;
            for (int i = 0; i < canopyMaterials.Length; i++)
                if (canopyMaterials[i] != null)
                {
                    Color e = canopyEmission[i];
                    // Only RGB is scaled; alpha keeps its original value.
                    canopyMaterials[i].SetColor("_EmissiveColor",
                        new Color(e.r * c, e.g * c, e.b * c, e.a));
                }
        }

        /// <summary>
        /// The fitting is the canopy's local point (0, 0, fittingZ), so it follows the canopy's
        /// position, rotation and scale.
        /// </summary>
        public Vector3 FittingPosition { get { return canopy.TransformPoint(0f, 0f, fittingZ); } }

        void OnDestroy()
        {
            foreach (LineRenderer l in lines)
                if (l != null) Destroy(l.gameObject);
            // The texture is created in OnStart as well, so it is destroyed together with the
            // material.
            if (rope != null) { Destroy(rope.mainTexture); Destroy(rope); }
            if (canopyMaterials != null)
                foreach (Material m in canopyMaterials) if (m != null) Destroy(m);
        }
    }
}
