/*
 * Records the first flight time persistently, then on every physics frame scales the generator's
 * output rates, starting from the rates captured at start, by 0.5^(elapsed / half-life). It shows
 * the resulting ElectricCharge rate and percentage in a flight-only field.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace MSLCuriosity
{
    // Scales the part's generator output down by the radioisotope's half-life.
    public class ModuleCuriosityRTG : PartModule
    {
        /// <summary>
        /// Seconds in a 365.25-day year.
        /// </summary>
        private const double Year = 3.15576e+07;

        [KSPField]
        public double halfLifeYears = 14.1;
        [KSPField(isPersistant = true)]
        public double startUT = -1d;
        [KSPField(guiActive = true, guiActiveEditor = false, guiName = "#MSL_Curiosity_UI_RTG_output")]
        public string output = "";

        private ModuleGenerator gen;
        private double[] baseRate;
        private float shown = -1f;

        public double Fraction(double ut)
        {
            if (startUT < 0d || halfLifeYears <= 0d)
                return 1d;
            // After 14.1 years of elapsed time this gives 0.5, and after 28.2 years 0.25; time
            // before startUT is clamped to 0, giving 1.
            return Math.Pow(0.5, Math.Max(0d, ut - startUT) / (halfLifeYears * Year));
        }

        public override void OnStart(StartState state)
        {
            gen = part.FindModuleImplementing<ModuleGenerator>();
            if (gen != null && gen.resHandler != null)
            {
                // Captured at start so scaling always works from the configured rates and never
                // compounds.
                baseRate = new double[gen.resHandler.outputResources.Count];
                for (int n = 0; n < baseRate.Length; n++)
                    baseRate[n] = gen.resHandler.outputResources[n].rate;
            }
            if (!HighLogic.LoadedSceneIsFlight)
            {
                Fields["output"].guiActive = false;
                return;
            }
            // Persistent, so decay continues across saves and reloads instead of restarting.
            if (startUT < 0d)
                startUT = Planetarium.GetUniversalTime();
            Apply();
        }

        private void Apply()
        {
            if (baseRate == null)
                return;
            double fraction = Fraction(Planetarium.GetUniversalTime());
            double electric = 0d;
            // Bounded by both counts in case the resource list changes size.
            for (int n = 0; n < baseRate.Length && n < gen.resHandler.outputResources.Count; n++)
            {
                ModuleResource resource = gen.resHandler.outputResources[n];
                resource.rate = baseRate[n] * fraction;
                if (resource.name == "ElectricCharge")
                    electric = resource.rate;
            }
            // The key combines rounded output and percentage, so the string is rebuilt only when
            // one of them visibly changes rather than every frame.
            float key = (float)Math.Round(electric * 10000d + fraction * 100d);
            if (key != shown)
            {
                shown = key;
                output = string.Format(CultureInfo.InvariantCulture, "{0:F1} W ({1:F0} %)", electric * 1000d, fraction * 100d);
            }
        }

        public void FixedUpdate()
        {
            if (HighLogic.LoadedSceneIsFlight)
                Apply();
        }

        public override string GetInfo()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F1} {1}", halfLifeYears,
                KSP.Localization.Localizer.Format("#MSL_Curiosity_UI_RTG_halflife"));
        }
    }
}
