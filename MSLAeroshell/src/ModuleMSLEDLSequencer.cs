using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace MSLAeroshell
{
	// Aeroshell EDL sequencing from one part: parachute mortar by speed and
	// Mach, heat shield jettison by Mach after a delay, then backshell
	// separation by radar altitude, which also arms powered descent on the
	// payload.
	public class ModuleMSLEDLSequencer : PartModule
	{
		private const string Group = "mslEDL";
		private const string GroupName = "#MSL_Aeroshell_UI_grp_EDL";

		[KSPField] public float mortarSpeed = 405f;		// m/s
		[KSPField] public float mortarMachMax = 2.2f;	// ceiling while descending
		[KSPField] public float mortarMachMin = 1.4f;	// floor if drag shed the speed
		[KSPField] public float heatShieldMach = 0.8f;
		[KSPField] public float heatShieldDelay = 15f;	// s after mortar deployment
		[KSPField] public float backshellAgl = 1600f;	// m above the terrain
		[KSPField] public float backshellDelay = 5f;		// s after heat shield jettison
		[KSPField] public string heatShieldNode = "top";
		[KSPField] public string payloadNode = "payload";          // attach node of the shell under the rover
		[KSPField] public string poweredDescentModule = "ModuleMSLPoweredDescent";

		[KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
			guiName = "#MSL_Aeroshell_UI_Auto_EDL", groupName = Group, groupDisplayName = GroupName),
			UI_Toggle(enabledText = "#MSL_Aeroshell_UI_ON", disabledText = "#MSL_Aeroshell_UI_OFF")]
		public bool autoEDL = true;

		[KSPField(guiName = "#MSL_Aeroshell_UI_EDL_step", groupName = Group, groupDisplayName = GroupName)]
		public string status = "";

		[KSPField(isPersistant = true)] public bool entered;
		[KSPField(isPersistant = true)] public double mortarUT = -1;			// -1 = not fired
		[KSPField(isPersistant = true)] public double heatShieldUT = -1;

		// RealChute module on the chute part, if any.
		private PartModule realChute;
		private FieldInfo realChuteDeployed;
		// The mod's own parachute on the chute part, preferred when present.
		private ModuleMSLParachute fallbackChute;
		private ModuleMSLEntryGuidance guidance;
		private int settleFrames;
		private string waitMortar, waitHeatShield, waitBackshell;

		static string Text(string key) { return MSL.Localization.Text.Get(key); }

		void BuildWaitTexts()
		{
			waitMortar = KSP.Localization.Localizer.Format(
				"#MSL_Aeroshell_UI_edl_waiting_mortar",
				mortarSpeed.ToString("F0"), mortarMachMax.ToString("F1"));
			waitHeatShield = KSP.Localization.Localizer.Format(
				"#MSL_Aeroshell_UI_edl_waiting_heat_shield", heatShieldMach.ToString("F1"));
			waitBackshell = KSP.Localization.Localizer.Format(
				"#MSL_Aeroshell_UI_edl_waiting_backshell", backshellAgl.ToString("F0"));
		}

		public override void OnStart(StartState state)
		{
			base.OnStart(state);
			FindChute();
			guidance = part.FindModuleImplementing<ModuleMSLEntryGuidance>();
			// Put the payload decoupler's controls into the EDL group.
			ModuleDecouple decoupler = Decoupler(part, payloadNode);
			if (decoupler != null && decoupler.Events["Decouple"] != null)
			{
				decoupler.Events["Decouple"].group = new BasePAWGroup(Group, Text(GroupName), false);
				if (decoupler.Fields["ejectionForcePercent"] != null)
					decoupler.Fields["ejectionForcePercent"].group = new BasePAWGroup(Group, Text(GroupName), false);
			}
			BuildWaitTexts();
			status = autoEDL ? waitMortar : Text("#MSL_Aeroshell_UI_off");
		}

		void FindChute()
		{
			// Remember the part count so a changed vessel triggers a new search.
			chutePartCount = vessel != null ? vessel.parts.Count : -1;
			chutePart = MSL.Modules.ChutePart(part);
			realChute = MSL.Modules.Named(chutePart, "RealChuteModule");
			realChuteDeployed = realChute != null
				? realChute.GetType().GetField("oneWasDeployed") : null;
			fallbackChute = chutePart != null
				? chutePart.FindModuleImplementing<ModuleMSLParachute>() : null;
			chuteLid = chutePart != null ? chutePart.FindModelTransform(lidName) : null;
		}

		bool ChuteOut()
		{
			// A change in part count, such as after staging, makes the cached chute modules stale.
			if (vessel != null && vessel.parts.Count != chutePartCount)
				FindChute();
			if (fallbackChute != null)
				return fallbackChute.oneWasDeployed;
			// This is false when either the RealChute module or its field is missing.
			return realChute != null && realChuteDeployed != null
				&& (bool)realChuteDeployed.GetValue(realChute);
		}

		// Stock `Vessel.mach` when it is set, otherwise surface speed over
		// the vessel's speed of sound; 0 outside the atmosphere.
		double Mach()
		{
			// Returning 0 here makes every mach > 0 test in FixedUpdate fail outside the
			// atmosphere.
			if (vessel.atmDensity <= 0)
				return 0;
			if (vessel.mach > 0)
				return vessel.mach;
			double a = vessel.speedOfSound;
			// The a > 1 guard keeps a missing or tiny speed of sound from producing a huge Mach.
			return a > 1 ? vessel.srfSpeed / a : 0;
		}

		bool FireMortar()
		{
			if (fallbackChute != null)
				fallbackChute.Deploy();
			else if (realChute != null && realChute.Events["GUIDeploy"] != null)
				realChute.Events["GUIDeploy"].Invoke();
			else return false;
			if (guidance != null && guidance.guidanceEnabled)
				guidance.DisableGuidance();
			vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
			vessel.ActionGroups.SetGroup(KSPActionGroup.RCS, false);
			Log("mortar fire: v={0:F1} m/s, Mach {1:F2} (vessel.mach {2:F2}), alt {3:F0} m",
				vessel.srfSpeed, Mach(), vessel.mach, vessel.altitude);
			return true;
		}

		Part Attached(string node)
		{
			AttachNode n = part.FindAttachNode(node);
			return n != null ? n.attachedPart : null;
		}

		// Decoupler for the given explosive node; a null node takes the first one.
		static ModuleDecouple Decoupler(Part p, string node)
		{
			foreach (ModuleDecouple m in p.FindModulesImplementing<ModuleDecouple>())
				if (m.explosiveNodeID == node || node == null)
					return m;
			return null;
		}

		// Breadth-first search of the payload and its children for powered descent.
		PartModule PoweredDescent(Part payload, out Part stage)
		{
			stage = null;
			if (payload == null)
				return null;
			var queue = new List<Part> { payload };
			// At most 64 queued parts are examined, which bounds the search on large payloads.
			for (int i = 0; i < queue.Count && i < 64; i++)
			{
				PartModule module = MSL.Modules.Named(queue[i], poweredDescentModule);
				if (module != null)
				{
					stage = queue[i];
					return module;
				}
				queue.AddRange(queue[i].children);
			}
			return null;
		}

		void SeparateBackshell(Part payload)
		{
			Part stage;
			PartModule pd = PoweredDescent(payload, out stage);
			// Arming comes before the decouple so the payload leaves already armed. This runs on
			// every frame the conditions hold, until the payload node empties.
			if (pd != null && pd.Events["ArmAutoLanding"] != null)
				pd.Events["ArmAutoLanding"].Invoke();
			ModuleDecouple decoupler = Decoupler(part, payloadNode);
			if (decoupler == null || decoupler.isDecoupled)
				return;
			Log("backshell separation: agl {0:F0} m, v={1:F1} m/s; powered descent {2}",
				vessel.radarAltitude, vessel.srfSpeed,
				pd != null ? "armed" : "not found");
			decoupler.Decouple();
		}

		private void Log(string fmt, params object[] a)
		{
			Debug.Log("[MSLAeroshell] EDL: " + string.Format(CultureInfo.InvariantCulture, fmt, a));
		}

		[KSPField] public float inflateDelay = 1.135f;	// s: mortar pop → canopy open
		[KSPField] public string lidName = "PCC_Lid";

		private int chutePartCount = -1;
		private Part chutePart;
		private Transform chuteLid;
		private bool chuteKnown, chuteWasOut;
		private float inflateAt = -1;

		void ChuteSounds()
		{
			bool out_ = ChuteOut();
			// When the chute part has a lid, a hidden lid means the chute is out.
			if (chuteLid != null)
				out_ = !chuteLid.gameObject.activeSelf;
			// The first frame only records the chute state, so a chute that is already out when
			// the vessel loads plays no mortar sound.
			if (chuteKnown)
			{
				if (out_ && !chuteWasOut)
				{
					part.Effect("mslMortar");
					// Canopy inflation follows after the parachute's pre-deployment time.
					inflateAt = Time.time
						+ (fallbackChute != null ? fallbackChute.preDeploymentSpeed : inflateDelay);
					Log("sound: mortar");
				}
			}
			chuteKnown = true;
			chuteWasOut = out_;
			// inflateAt of -1 means no inflation sound is pending.
			if (inflateAt >= 0 && Time.time >= inflateAt)
			{
				inflateAt = -1;
				part.Effect("mslChuteInflate");
				Log("sound: canopy inflation");
			}
		}

		public void FixedUpdate()
		{
			if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;

			if (!vessel.packed)
				ChuteSounds();

			if (!autoEDL)
			{
				status = Text("#MSL_Aeroshell_UI_off");
				return;
			}

			// Never act while packed (scene load, timewarp); reset the settle
			// count so the unpacked vessel gets a full settling period first.
			if (vessel.packed)
			{
				settleFrames = 0;
				return;
			}
			// Wait several consecutive unpacked frames before acting.
			if (settleFrames < 25)
			{
				settleFrames++;
				return;
			}
			double mach = Mach();
			double ut = Planetarium.GetUniversalTime();
			bool deployed = ChuteOut();
			// A chute deployed by any other means still starts the heat shield delay from the
			// first frame it is seen out.
			if (deployed && mortarUT < 0)
				mortarUT = ut;
			Part heatShieldPart = Attached(heatShieldNode);
			bool heatShield = heatShieldPart != null;
			// A heat shield gone after the mortar without this module's jettison still gets a
			// time, so the backshell delay always has a start.
			if (!heatShield && mortarUT >= 0 && heatShieldUT < 0)
				heatShieldUT = ut;
			Part payload = Attached(payloadNode);

			// Once the payload node is empty, every step stops for good.
			if (payload == null)
			{
				status = Text("#MSL_Aeroshell_UI_edl_backshell_separated");
				return;
			}

			// Descending through atmosphere, not landed.
			bool descending = vessel.atmDensity > 0 && !vessel.LandedOrSplashed
				&& vessel.verticalSpeed < 0;
			// Entry is seen above the atmosphere or when falling faster than
			// the mortar speed; only then is the mortar armed.
			if (!entered && !vessel.LandedOrSplashed
				&& (vessel.altitude >= vessel.mainBody.atmosphereDepth
					|| (descending && vessel.srfSpeed > mortarSpeed)))
			{
				entered = true;
				Log("entry seen: alt {0:F0} m, v={1:F1} m/s; mortar armed",
					vessel.altitude, vessel.srfSpeed);
			}

			if (!deployed)
			{
				status = waitMortar;
				// The mortar fires at or below mortarSpeed once Mach is at most mortarMachMax, or
				// at any speed once Mach is at most mortarMachMin. With the defaults, 420 m/s at
				// Mach 1.3 fires on the floor, while 400 m/s at Mach 2.4 waits. A false return
				// from FireMortar leaves mortarUT at -1, so the next frame tries again.
				if (mortarUT < 0 && entered && descending && mach > 0
					&& vessel.altitude < vessel.mainBody.atmosphereDepth
					&& ((vessel.srfSpeed <= mortarSpeed && mach <= mortarMachMax) || mach <= mortarMachMin)
					&& FireMortar())
				{
					mortarUT = ut;
				}
				return;
			}

			if (heatShield)
			{
				status = waitHeatShield;
				// mortarUT is set by now, because a deployed chute sets it earlier in this frame.
				if (descending && mach > 0
					&& ut - mortarUT >= heatShieldDelay
					&& mach < heatShieldMach)
				{
					ModuleDecouple decoupler = Decoupler(heatShieldPart, null);
					if (decoupler != null && !decoupler.isDecoupled)
					{
						Log("heat shield jettison: Mach {0:F2}, v={1:F1} m/s, agl {2:F0} m",
							mach, vessel.srfSpeed, vessel.radarAltitude);
						decoupler.Decouple();
						heatShieldUT = ut;
					}
				}
				return;
			}

			// Backshell: still descending, after the heat shield delay, and
			// below the separation altitude.
			status = waitBackshell;
			if (descending
				&& ut - heatShieldUT >= backshellDelay
				&& vessel.radarAltitude > 0 && vessel.radarAltitude <= backshellAgl)
				SeparateBackshell(payload);
		}

		public override string GetInfo()
		{
			return KSP.Localization.Localizer.Format("#MSL_Aeroshell_UI_Auto_EDL_info",
				mortarSpeed.ToString("F0"), mortarMachMax.ToString("F1"), mortarMachMin.ToString("F1"),
				heatShieldMach.ToString("F1"), backshellAgl.ToString("F0"));
		}

	}
}
