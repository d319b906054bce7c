/*
 * Estimates how far an entry vehicle travels over the ground by integrating a point-mass path with
 * a fixed 0.5 s explicit Euler step. Each step takes density from the caller's altitude function
 * and computes drag deceleration and gravity, then updates speed, flight-path angle and altitude.
 * Lift acts only while ballast is still on board. The bank angle switches to a fixed 30° once
 * speed drops below the culmination speed. The result is the accumulated downrange distance.
 */
using System;
using UnityEngine;
using KSP.Localization;

namespace MSLAeroshell
{
    public static class EntryRangePredictor
    {
        /// <summary>
        /// The cosine of 30° is about 0.866, the bank used at or below the culmination speed.
        /// </summary>
        static readonly double HeadingBankCos = Math.Cos(30.0 * Math.PI / 180.0);
        public static double Predict(EntryRangeState state, double bank, Func<double, double> densityAtAltitude)
        {
            // Speed is floored at 1 m/s because later steps divide by it.
            double altitude = state.Altitude, speed = Math.Max(1.0, state.Speed), r = state.Radius + altitude, gamma = state.Gamma, distance = 0.0, mass = state.Mass, ballast = state.Ballast;
            double cb = Math.Cos(bank * Math.PI / 180.0), dt = 0.5, culmination = state.HeadingSpeed > 0.0 ? state.HeadingSpeed : 1100.0;
            // At most 1600 steps of 0.5 s, so 800 simulated seconds; the loop also stops at 450
            // m/s or at 1000 m altitude.
            for (int i = 0; i < 1600 && speed > 450.0 && altitude > 1000.0; i++)
            {
                double rho = densityAtAltitude(altitude);
                if (state.AutoRelease && speed < state.ReleaseSpeed && ballast > 0.0) { mass -= ballast; ballast = 0.0; }
                double drag = 0.5 * rho * speed * speed * state.ReferenceArea * state.Cd / mass, gravity = state.GravityParameter / (r * r);
                double sg = Math.Sin(gamma), cg = Math.Cos(gamma);
                double dv = -drag - gravity * sg;
                // Once ballast is dropped, lift-to-drag becomes zero and the path is purely
                // ballistic.
                double liftDrag = ballast > 0.0 ? state.LiftDrag : 0.0;
                double bankCos = speed > culmination ? cb : HeadingBankCos;
                double dg = liftDrag * drag * bankCos / speed + (speed / r - gravity / speed) * cg;
                // Scaling by Radius/r projects the distance onto the surface. Position uses this
                // step's speed and angle before they are updated.
                distance += speed * cg * dt * state.Radius / r; altitude += speed * sg * dt; speed = Math.Max(1.0, speed + dv * dt); gamma += dg * dt; r = state.Radius + altitude;
                // A path climbing above twice the atmosphere depth is treated as skipping out.
                if (altitude > state.AtmosphereDepth * 2.0 && gamma > 0.0) break;
            }
            return distance;
        }
    }
}
