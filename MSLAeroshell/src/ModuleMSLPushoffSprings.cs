/*
 * After separation, pushes the part that was on the node away with springs placed around this
 * part, each force fading linearly to zero over the spring's stroke. OnStart turns the azimuth
 * list into spring tip points in this part's frame. FixedUpdate first records, while both parts
 * are one vessel, where each tip sits in the mate's frame. Once the mate belongs to another
 * vessel, it applies equal and opposite forces at those points until released is set.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace MSLAeroshell
{
    // Pushes the part attached at nodeID away after separation with springs
    // at the given azimuths.  Once no spring presses any more, or after five
    // seconds, the force stops and the persistent flag keeps it off.
    public class ModuleMSLPushoffSprings : PartModule
    {
        [KSPField] public string nodeID = "top";
        // Force of one fully compressed spring.
        [KSPField] public float springForce = 0.5f;
        // Spring travel, metres.
        [KSPField] public float stroke = 0.05f;
        [KSPField] public float radius = 0.607f;
        [KSPField] public float height = -0.1815f;
        // Spring azimuths in degrees, comma separated.
        [KSPField] public string azimuths = "90,210,330";

        [KSPField(isPersistant = true)] public bool released;

        Part mate;
        Vector3[] tip;
        Vector3[] seat;
        bool pushing;
        float pushTime;

        public override void OnStart(StartState state)
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            string[] sites = azimuths.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            float s = part.rescaleFactor;
            tip = new Vector3[sites.Length];
            for (int p = 0; p < sites.Length; p++)
            {
                // Each azimuth is measured in this part's XZ plane, so 90 degrees gives (0,
                // height, radius) before scaling.
                float a = float.Parse(sites[p].Trim(), CultureInfo.InvariantCulture) * Mathf.Deg2Rad;
                tip[p] = new Vector3(radius * Mathf.Cos(a), height, radius * Mathf.Sin(a)) * s;
            }
        }
        void FindMate()
        {
            var node = part.FindAttachNode(nodeID);
            Part p = node != null ? node.attachedPart : null;
            if (p == null || p.vessel != vessel) return;
            mate = p;
            seat = new Vector3[tip.Length];
            for (int i = 0; i < tip.Length; i++)
                seat[i] = mate.transform.InverseTransformPoint(transform.TransformPoint(tip[i]));
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || released || tip == null
                || vessel == null || vessel.packed) return;
            if (!pushing)
            {
                if (mate == null) { FindMate(); return; }
                // Pushing begins on the first unpacked physics step in which the mate is on
                // another vessel.
                if (mate.vessel == vessel) return;
                pushing = true;
                pushTime = 0f;
            }
            if (mate == null || mate.vessel == null || mate.vessel.packed) { released = true; return; }
            // Scale with the decoupler's ejection force setting.
            float reach = stroke * part.rescaleFactor;
            float scale = 1f;
            var dec = part.FindModuleImplementing<ModuleDecouple>();
            if (dec != null) scale = dec.ejectionForcePercent / 100f;
            Vector3 axis = transform.up;
            bool pressing = false;
            for (int p = 0; p < tip.Length; p++)
            {
                Vector3 tipWorld = transform.TransformPoint(tip[p]);
                Vector3 seatWorld = mate.transform.TransformPoint(seat[p]);
                float gap = Vector3.Dot(seatWorld - tipWorld, axis);
                if (gap >= reach) continue;
                pressing = true;
                // Full force at zero or negative gap and none at reach; with reach 0.05 and gap
                // 0.025, one spring gives 0.5 * 0.5 = 0.25 times scale.
                Vector3 foot = axis * (springForce * scale * (1f - Mathf.Max(0f, gap) / reach));
                mate.AddForceAtPosition(foot, seatWorld);
                // The opposite force on this part makes each spring push both parts apart equally.
                part.AddForceAtPosition(-foot, tipWorld);
            }
            pushTime += TimeWarp.fixedDeltaTime;
            if (!pressing || pushTime > 5f) { released = true; pushing = false; }
        }
        public override string GetInfo() { return ""; }
    }
}
