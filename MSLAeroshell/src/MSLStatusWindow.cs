using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using KSP.UI.Screens;

namespace MSLAeroshell
{
	/// <summary>
	/// A new instance is made on every flight scene load; the static fields carry visibility, scale
	/// and section states across them.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public class MSLStatusWindow : MonoBehaviour
	{
		const string IconUrl = "MarsScienceLab/Icons/toolbar";
		const float SamplePeriod = 0.25f;

		// EDL sequence, in order.
		static readonly string[] stepKeys =
		{
			"#MSL_Aeroshell_UI_Win_step_cruise", "#MSL_Aeroshell_UI_Win_step_entry", "#MSL_Aeroshell_UI_Win_step_parachute",
			"#MSL_Aeroshell_UI_Win_step_heat_shield", "#MSL_Aeroshell_UI_Win_step_backshell", "#MSL_Aeroshell_UI_Win_step_powered",
			"#MSL_Aeroshell_UI_Win_step_sky_crane", "#MSL_Aeroshell_UI_Win_step_flyaway", "#MSL_Aeroshell_UI_Win_step_touchdown"
		};

		/// <summary>
		/// Indices into stepKeys; they must follow its order.
		/// </summary>
		const int Cruise = 0;
		const int Entry = 1;
		const int Parachute = 2;
		const int HeatShield = 3;
		const int Backshell = 4;
		const int Powered = 5;
		const int SkyCrane = 6;
		const int Flyaway = 7;
		const int Touchdown = 8;

		const float Width = 360f;

		// Everything in the window is drawn at this scale.
		const float ScaleMin = 0.6f, ScaleMax = 2f, ScaleStep = 0.1f;
		static float scale = 1f;
		static bool scaleLoaded;

		static string SettingsFile
		{
			get { return KSPUtil.ApplicationRootPath + "GameData/MarsScienceLab/PluginData/MSLStatusWindow.cfg"; }
		}

		static string T(string key)
		{
			return MSL.Localization.Text.Get(key);
		}

		// The visibility and the size are static, so they outlast a scene change.
		static bool visible;
		static Rect window = new Rect(Screen.width - Width - 70f * GameSettings.UI_SCALE, 90f, Width, 100f);

		static bool showSteps;

		// Null until the player opens or shuts the section; until then it follows
		// whether the section matters.
		static bool? showFlight, showGuidance, showDescent, showRover;
		static bool showSettings;

		ApplicationLauncherButton button;
		Texture2D icon;

		bool uiHidden;
		int windowId;
		float nextSample;

		// Where the lowest control of the open part ends, in window coordinates (the
		// style padding is added on top of it). Zero means it is not known yet.
		float contentBottom;

		// What was sampled this frame.
		Vessel active;
		ModuleMSLEDLSequencer seq;
		ModuleMSLEntryGuidance guidance;
		ModuleMSLParachute fallbackChute;
		PartModule realChute;
		PartModule descent, bridle;
		PartModule rig;
		Vessel descentVessel, roverVessel;
		bool cruiseOn;
		bool chuteOut, shieldOn, payloadOn;
		ModuleDecouple backshellSep;
		double propAmount, propMax;
		double ec, ecMax;

		readonly List<ModuleRCS> cruiseRcs = new List<ModuleRCS>();
		readonly List<ModuleRCS> craneRcs = new List<ModuleRCS>();
		string descentPhase = "";

		bool inAir;
		bool wasAboveAtmosphere;
		bool roverSeenFlying;
		readonly bool[] reached = new bool[stepKeys.Length];
		/// <summary>
		/// One entry per step, as long as stepKeys; -1 means no time known yet.
		/// </summary>
		readonly double[] at = { -1, -1, -1, -1, -1, -1, -1, -1, -1 };
		int step = -1;

		float targetLat = float.NaN, targetLon = float.NaN;

		// Seconds to the command the sequencer is about to give, and the smoothed
		// rates it is worked from.
		int countdownStep = -1;
		double countdown;
		/// <summary>
		/// -1 means there is no previous sample to work a rate from.
		/// </summary>
		double rateUT = -1;
		double rateSpeed;
		double rateMach;
		double decel = double.NaN;
		double machDrop = double.NaN;

		const double RateMaxDt = 5.0;
		const double RateTau = 1.0;
		const double RateMin = 1e-6;
		const double DecelMin = 0.5;
		const double Horizon = 3600.0;

		// Guidance text fields, and whether one of them owns the keyboard.
		// They are edited as typed text so "79." survives, and they hold the flight
		// controls still while focused so typing is not read as throttle and pitch.
		const string LatField = "mslTargetLat";
		const string LonField = "mslTargetLon";
		const string TypingLock = "MSLStatusWindowTyping";
		string latText, lonText;
		bool typingLocked;

		// Section typography.
		GUIStyle head, label, value, done, current, pending, small, note, noteRight;

		// Solid colours for the step bar.
		Texture2D barDone, barCurrent, barPending;

		void Start()
		{
			windowId = GetHashCode();
			GameEvents.onGUIApplicationLauncherReady.Add(new EventVoid.OnEvent(AddButton));
			GameEvents.onGUIApplicationLauncherUnreadifying.Add(new EventData<GameScenes>.OnEvent(RemoveButton));
			GameEvents.onHideUI.Add(new EventVoid.OnEvent(HideUI));
			GameEvents.onShowUI.Add(new EventVoid.OnEvent(ShowUI));

			if (ApplicationLauncher.Ready)
				AddButton();

			LoadSettings();
		}

		static void LoadSettings()
		{
			// Static, so the file is read once per game session, not on every flight scene.
			if (scaleLoaded)
				return;

			scaleLoaded = true;

			try
			{
				if (!File.Exists(SettingsFile))
					return;

				ConfigNode node = ConfigNode.Load(SettingsFile);
				float saved;

				// The invariant culture reads "1.25" the same whatever the player's locale; a
				// missing value fails TryParse and leaves the scale as it is.
				if (node != null && float.TryParse(node.GetValue("scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out saved))
					SetScale(saved, false);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[MSLStatusWindow] settings not read: " + ex.Message);
			}
		}

		static void SaveSettings()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));

				ConfigNode node = new ConfigNode();
				node.AddValue("scale", scale.ToString("F2", CultureInfo.InvariantCulture));
				node.Save(SettingsFile);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[MSLStatusWindow] settings not saved: " + ex.Message);
			}
		}

		static void SetScale(float s, bool save)
		{
			// Rounding to hundredths stops float drift from repeated steps: 0.7 + 0.1 gives
			// 0.79999…, stored as 0.80. The result always lies in 0.6 to 2.
			s = Mathf.Clamp(Mathf.Round(s * 100f) / 100f, ScaleMin, ScaleMax);

			// Pressing + at the upper bound clamps back to the same value, so nothing moves and
			// nothing is saved.
			if (Mathf.Approximately(s, scale))
				return;

			// Keep the same point of the window on the same part of the screen, so it grows
			// away from where it was put.
			window.x *= scale / s;
			window.y *= scale / s;
			// A height of zero lets GUILayout fit the box to the content again at the new scale.
			window.height = 0f;
			scale = s;

			if (save)
				SaveSettings();
		}

		void OnDestroy()
		{
			GameEvents.onGUIApplicationLauncherReady.Remove(new EventVoid.OnEvent(AddButton));
			GameEvents.onGUIApplicationLauncherUnreadifying.Remove(new EventData<GameScenes>.OnEvent(RemoveButton));
			GameEvents.onHideUI.Remove(new EventVoid.OnEvent(HideUI));
			GameEvents.onShowUI.Remove(new EventVoid.OnEvent(ShowUI));
			RemoveButton(GameScenes.FLIGHT);
			ReleaseTyping();
		}

		void HideUI()
		{
			uiHidden = true;
		}

		void ShowUI()
		{
			uiHidden = false;
		}

		void AddButton()
		{
			// Start and the ready event can both call this; the guard keeps one button.
			if (button != null || ApplicationLauncher.Instance == null)
				return;

			icon = GameDatabase.Instance.GetTexture(IconUrl, false);

			if (icon == null)
			{
				icon = new Texture2D(38, 38);
				icon.SetPixels(new Color[38 * 38]);
				icon.Apply();
			}

            button = ApplicationLauncher.Instance.AddModApplication(
                delegate { visible = true; },
                delegate { visible = false; },
                null,
                null,
                null,
                null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW,
                icon);

			// Visibility outlasts the scene, so the new button is shown pressed without calling
			// back into the window.
			if (visible)
				button.SetTrue(false);
		}

		void RemoveButton(GameScenes scene)
		{
			if (button == null)
				return;

			if (ApplicationLauncher.Instance != null)
				ApplicationLauncher.Instance.RemoveModApplication(button);

			button = null;
		}

		// ----------------------------------------------------------------------
		// Reading the vessel. Modules are read by field name, so the values of
		// modules from other plugins need no reference to their classes.
		// ----------------------------------------------------------------------

		static object Get(PartModule m, string name)
		{
			if (m == null)
				return null;

			BaseField kspField = m.Fields[name];

			if (kspField != null)
				return kspField.GetValue(m);

			FieldInfo f = m.GetType().GetField(name);

			if (f != null)
				return f.GetValue(m);

			PropertyInfo p = m.GetType().GetProperty(name);

			// Indexed properties are skipped, since GetValue without arguments cannot read them.
			if (p != null && p.GetIndexParameters().Length == 0)
				return p.GetValue(m, null);

			return null;
		}

		// ----------------------------------------------------------------------
		// The thrusters of the cruise stage and of the sky crane, picked by part
		// name.
		// ----------------------------------------------------------------------

		void CollectRcs(Vessel v)
		{
			foreach (Part p in v.parts)
			{
				List<ModuleRCS> list = p.partInfo == null ? null :
					p.partInfo.name == "MSL.CS.REACluster" ? cruiseRcs :
					p.partInfo.name == "MSL.SC.RCS" ? craneRcs :
					null;

				if (list != null)
					list.AddRange(p.FindModulesImplementing<ModuleRCS>());
			}
		}

		static bool AnyOn(List<ModuleRCS> l)
		{
			foreach (ModuleRCS m in l)
			{
				if (m != null && m.rcsEnabled)
					return true;
			}

			return false;
		}

		void RcsToggle(List<ModuleRCS> l, string key)
		{
			// A stage with no such thrusters gets no toggle.
			if (l.Count == 0)
				return;

			bool before = AnyOn(l);
			// Shown on while any thruster in the list is on; a click sets every thruster to the
			// new state.
			bool now = GUILayout.Toggle(before, " " + T(key), GUILayout.Width(166f));

			if (now == before)
				return;

			foreach (ModuleRCS m in l)
			{
				if (m != null)
					m.rcsEnabled = now;
			}
		}

		// The value of the field, whichever way the field is presented.
		static string Str(PartModule m, string name)
		{
			object v = Get(m, name);
			return v == null ? "" : v.ToString();
		}

		static bool Flag(PartModule m, string name)
		{
			object v = Get(m, name);
			return v is bool && (bool)v;
		}

		// NaN when the field is not there or is not a number.
		static double Num(PartModule m, string name)
		{
			object v = Get(m, name);

			if (v is float)
				return (float)v;

			if (v is double)
				return (double)v;

			if (v is int)
				return (int)v;

			return double.NaN;
		}

		static PartModule Find(Vessel v, string module)
		{
			if (v == null)
				return null;

			foreach (Part p in v.parts)
			{
				PartModule m = MSL.Modules.Named(p, module);

				if (m != null)
					return m;
			}

			return null;
		}

		// The module on this vessel, or on the nearest loaded vessel that has it.
		// Once separated, the descent stage and the rover are vessels of their own,
		// and only the one you are flying is "active".
		PartModule FindNear(string module, out Vessel on)
		{
			on = null;
			// The active vessel wins; otherwise the loaded vessel whose centre of mass is closest,
			// the first one found on a tie.
			PartModule here = Find(active, module);

			if (here != null)
			{
				on = active;
				return here;
			}

			double best = double.MaxValue;
			PartModule near = null;

			foreach (Vessel v in FlightGlobals.VesselsLoaded)
			{
				if (v == active)
					continue;

				PartModule m = Find(v, module);

				if (m == null)
					continue;

				double d = Vector3d.Distance(v.CoMD, active.CoMD);

				if (d < best)
				{
					best = d;
					near = m;
					on = v;
				}
			}

			return near;
		}

		// Whether any part on the vessel is this one — the cruise stage, for one,
		// while it is still attached to the backshell in the same vessel.
		static bool HasPart(Vessel v, string name)
		{
			if (v == null)
				return false;

			foreach (Part p in v.parts)
			{
				if (p.partInfo != null && p.partInfo.name == name)
					return true;
			}

			return false;
		}

		// Whether something is attached on the given node of the part.
		static bool Attached(Part p, string node)
		{
			AttachNode n = p.FindAttachNode(node);
			return n != null && n.attachedPart != null;
		}

		void Sample()
		{
			// Every reference is cleared each sample, so a vessel switch leaves none from the
			// previous vessel.
			active = FlightGlobals.ActiveVessel;
			seq = null;
			guidance = null;
			fallbackChute = null;
			realChute = null;
			descent = bridle = rig = null;
			descentVessel = roverVessel = null;

			if (active == null)
			{
				step = -1;
				return;
			}

			double now = Planetarium.GetUniversalTime();

			seq = (ModuleMSLEDLSequencer)Find(active, "ModuleMSLEDLSequencer");
			guidance = (ModuleMSLEntryGuidance)Find(active, "ModuleMSLEntryGuidance");
			descent = FindNear("ModuleMSLPoweredDescent", out descentVessel);

			if (descent != null)
				bridle = MSL.Modules.Named(descent.part, "ModuleMSLBridle");

			rig = FindNear("ModuleCuriosityRig", out roverVessel);
			cruiseOn = HasPart(active, "MSL.CruiseStage");

			// Cleared first; collecting again each sample would otherwise pile up duplicates.
			cruiseRcs.Clear();
			craneRcs.Clear();
			CollectRcs(active);

			// The active vessel is already collected; collecting it twice would list its thrusters
			// twice.
			if (descentVessel != null && descentVessel != active)
				CollectRcs(descentVessel);

			descentPhase = descent != null ? Str(descent, "phase") : "";
			// Some atmosphere and at least 0.01 kPa of dynamic pressure count as flying in air.
			inAir = active.atmDensity > 0.0 && active.dynamicPressurekPa >= 0.01;

			propAmount = propMax = 0.0;

			if (descent != null)
				Propellant(descent.part, out propAmount, out propMax);

			ec = ecMax = 0.0;

			if (roverVessel != null)
				roverVessel.GetConnectedResourceTotals(PartResourceLibrary.ElectricityHashcode, out ec, out ecMax, true);

			chuteOut = false;
			shieldOn = payloadOn = false;
			backshellSep = null;

			if (seq != null)
			{
				Part chute = MSL.Modules.ChutePart(seq.part);
				fallbackChute = chute != null ? chute.FindModuleImplementing<ModuleMSLParachute>() : null;
				realChute = MSL.Modules.Named(chute, "RealChuteModule");
				// The module-based chute is asked first; without it, the other chute module's
				// deployed flag is read by name.
				chuteOut = fallbackChute != null ? fallbackChute.oneWasDeployed : Flag(realChute, "oneWasDeployed");
				shieldOn = Attached(seq.part, seq.heatShieldNode);
				payloadOn = Attached(seq.part, seq.payloadNode);

				// If several decouplers use the payload node, the last one found is kept.
				foreach (ModuleDecouple d in seq.part.FindModulesImplementing<ModuleDecouple>())
				{
					if (d.explosiveNodeID == seq.payloadNode)
						backshellSep = d;
				}
			}

			// The target is kept after the guidance module is gone, so the rover distance still
			// has one; NaN until a guidance module has been seen.
			if (guidance != null)
			{
				targetLat = guidance.targetLatitude;
				targetLon = guidance.targetLongitude;
			}

			bool descentStarted = descentPhase == "POWERED" || descentPhase == "SKYCRANE" || descentPhase == "FLYAWAY" || descentPhase == "DONE";
			bool roverDown = roverVessel != null && roverVessel.LandedOrSplashed && (descent == null || descentVessel != roverVessel);
			// With none of the mission's parts in reach the window shows the empty notice.
			bool anything = seq != null || descent != null || rig != null || cruiseOn;

			if (!anything)
			{
				step = -1;
				return;
			}

			bool inAtmosphere = active.mainBody.atmosphere && active.altitude < active.mainBody.atmosphereDepth;

			// Latched so touchdown is timed only after the rover was seen off the ground; a rover
			// already landed when loaded gets no time.
			if (roverVessel != null && !roverVessel.LandedOrSplashed)
				roverSeenFlying = true;

			// Each step counts as reached once any later one is.
			Array.Clear(reached, 0, reached.Length);
			reached[Cruise] = true;
			reached[Touchdown] = roverDown && (descentStarted || seq == null);
			reached[Flyaway] = reached[Touchdown] || descentPhase == "FLYAWAY" || descentPhase == "DONE";
			reached[SkyCrane] = reached[Flyaway] || descentPhase == "SKYCRANE";
			reached[Powered] = reached[SkyCrane] || descentPhase == "POWERED";
			reached[Backshell] = reached[Powered] || (seq != null && !payloadOn) || (descent != null && seq == null && !cruiseOn);
			reached[HeatShield] = reached[Backshell] || (seq != null && chuteOut && !shieldOn);
			reached[Parachute] = reached[HeatShield] || chuteOut;
			reached[Entry] = reached[Parachute] || (!cruiseOn && inAtmosphere);

			step = 0;

			// The flags are contiguous from Cruise, so this is the highest reached index; Draw
			// only shows steps when it is zero or more.
			for (int i = 0; i < reached.Length; i++)
			{
				if (reached[i])
					step = i;
			}

			// Latched for the life of this window instance.
			if (!cruiseOn && seq != null && active.altitude > active.mainBody.atmosphereDepth)
				wasAboveAtmosphere = true;

			// Entry gets a time only once, and only if the vessel was seen above the atmosphere
			// after the cruise stage went, so a save loaded in the air does not stamp its load
			// time as entry.
			if (reached[Entry] && at[Entry] < 0 && wasAboveAtmosphere)
				at[Entry] = now;

			// Follows the sequencer's own record on every sample, so it overrides anything set
			// before.
			if (seq != null && seq.mortarUT >= 0)
				at[Parachute] = seq.mortarUT;

			if (seq != null && seq.heatShieldUT >= 0 && !shieldOn)
				at[HeatShield] = seq.heatShieldUT;

			if (descent != null)
			{
				double phaseUT = Num(descent, "phaseUT");
				int i = descentPhase == "POWERED" ? Powered :
					descentPhase == "SKYCRANE" ? SkyCrane :
					descentPhase == "FLYAWAY" ? Flyaway : -1;

				// Each descent phase is stamped once, on the first sample that sees it with a
				// time.
				if (i >= 0 && at[i] < 0 && phaseUT > 0)
					at[i] = phaseUT;
			}

			// Stamped from now only when the backshell is seen going between heat shield and
			// powered descent.
			if (reached[Backshell] && at[Backshell] < 0 && reached[HeatShield] && !reached[Powered] && at[HeatShield] >= 0)
				at[Backshell] = now;

			// Otherwise inferred from ignition: powered at 1000 s with a 2 s ignition delay gives
			// 998 s.
			if (at[Backshell] < 0 && at[Powered] >= 0 && descent != null)
				at[Backshell] = at[Powered] - Num(descent, "ignitionDelay");

			if (reached[Touchdown] && at[Touchdown] < 0 && roverSeenFlying)
				at[Touchdown] = now;

			// Rates first, since the countdown reads decel and machDrop.
			SampleRates(now);
			Countdown(now);
		}

		// ----------------------------------------------------------------------
		// The rates the countdown is worked from: the fall in speed and the fall
		// in Mach number per second.
		// ----------------------------------------------------------------------

		static double MachOf(Vessel v)
		{
			// No air, no Mach. When the vessel reports none, it is worked from speed over the
			// speed of sound, which must exceed 1 m/s.
			if (v.atmDensity <= 0.0)
				return 0.0;

			if (v.mach > 0.0)
				return v.mach;

			return v.speedOfSound > 1.0 ? v.srfSpeed / v.speedOfSound : 0.0;
		}

		void SampleRates(double now)
		{
			double mach = MachOf(active);
			double dt = now - rateUT;

			// Two samples at the same game time give no rate.
			if (dt == 0.0)
				return;

			// A long gap, a clock running backwards, no air or a packed vessel start
			// the rates over.
			if (rateUT < 0.0 || dt < 0.0 || dt > RateMaxDt || mach <= 0.0 || active.packed)
                decel = machDrop = double.NaN;
            else
            {
                // Smoothed over about a second.
                double k = Math.Min(1.0, dt / RateTau);

                // Positive while slowing down. With a 0.25 s sample, k is 0.25, so a smoothed 10
                // m/s² and a new reading of 14 give 11.
                double d = (rateSpeed - active.srfSpeed) / dt;
                // The Mach drop needs a previous Mach above zero; otherwise NaN, which resets
                // machDrop below.
                double dM = rateMach > 0.0 ? (rateMach - mach) / dt : double.NaN;

                decel = double.IsNaN(decel) ? d : decel + (d - decel) * k;
                machDrop = double.IsNaN(dM) ? dM : double.IsNaN(machDrop) ? dM : machDrop + (dM - machDrop) * k;
            }

			// Stored even after a reset, so the next sample has a baseline to measure from.
			rateUT = now;
			rateSpeed = active.srfSpeed;
			rateMach = mach;
		}

		// The seconds at the current rate before a value has come down to a limit;
		// infinite while it is not coming down.
		static double Until(double x, double limit, double rate)
		{
			// Already at or past the limit counts as now.
			if (x <= limit)
				return 0.0;

			// Example: Mach 2.0 above a 1.7 limit, falling 0.05 per second, gives 6 s. A rate at
			// or below 1e-6 counts as not falling.
			return rate > RateMin ? (x - limit) / rate : double.PositiveInfinity;
		}

		// The next command the sequencer will give and the seconds to it, worked out
		// from the current rates.
		void Countdown(double now)
		{
			countdownStep = -1;

			if (seq == null || !seq.autoEDL || !payloadOn || active.LandedOrSplashed)
				return;

			double M = MachOf(active);
			double sec;
			int step;

			if (!chuteOut)
			{
				// Written as !(decel > DecelMin) so a NaN deceleration, after a reset of the
				// rates, also gives no countdown.
				if (seq.mortarUT >= 0 || !seq.entered || M <= 0.0 || !(decel > DecelMin))
					return;

				double byMach = Until(M, seq.mortarMachMax, machDrop);
				double byMin = Until(M, seq.mortarMachMin, machDrop);

				// The mortar waits for both the speed and the upper Mach limit, or
				// for the lower Mach limit alone.
				sec = Math.Min(Math.Max(Until(active.srfSpeed, seq.mortarSpeed, decel), byMach), byMin);
                step = Parachute;
			}
			else if (shieldOn)
			{
				// The heat shield goes after its delay from the mortar and below its
				// Mach limit.
				if (seq.mortarUT < 0 || M <= 0.0)
					return;

				// The delay term goes negative once it has passed, and Max then leaves the Mach
				// term in charge.
				sec = Math.Max(seq.heatShieldDelay - (now - seq.mortarUT),
                    Until(M, seq.heatShieldMach, machDrop));
                step = HeatShield;
            }
			else
            {
                // The backshell goes after its delay from the heat shield and below
                // its altitude.
                double settle = seq.heatShieldUT >= 0 ? seq.backshellDelay - (now - seq.heatShieldUT) : 0.0;

                // The descent rate is the negated vertical speed; while climbing it is negative,
                // Until gives infinity and no countdown is shown.
                sec = Math.Max(settle, Until(active.radarAltitude, seq.backshellAgl, -active.verticalSpeed));
                step = Backshell;
            }

			// Times that are NaN, infinite or more than an hour away are not shown at all.
			if (double.IsNaN(sec) || double.IsInfinity(sec) || sec > Horizon)
				return;

			countdownStep = step;
			// A slightly late sample can give a negative time; it is shown as zero.
			countdown = Math.Max(0.0, sec);
		}

		string CountdownText()
		{
			double s = Math.Ceiling(countdown);

			// Rounded up, so 59.2 s shows as "T-1:00" and 125 s as "T-2:05".
			return s < 60.0 ? "T-" + s.ToString("F0") + " s" :
				"T-" + Math.Floor(s / 60.0).ToString("F0") + ":" + (s % 60.0).ToString("00");
		}

		void Update()
		{
			// Nothing is sampled while the window is hidden, so times stamped from now are only
			// taken while it is shown.
			if (!visible || uiHidden || !HighLogic.LoadedSceneIsFlight)
				return;

			// Unscaled time keeps sampling at four times a real second whatever the time warp, and
			// also while paused.
			if (Time.unscaledTime < nextSample)
				return;

			nextSample = Time.unscaledTime + SamplePeriod;
			Sample();
		}

		// The rover section opens on its own once the sky crane is lowering it, or
		// while the rover is a vessel other than the one being flown.
		bool RoverMatters()
		{
			return reached[SkyCrane] || (roverVessel != null && roverVessel != active);
		}

		// The descent section opens on its own once the backshell is off, while the
		// descent stage is in a phase, or while it is a vessel of its own.
		bool DescentMatters()
		{
			return reached[Backshell] || (descentPhase != "" && descentPhase != "OFF") ||
				(descentVessel != null && descentVessel != active);
		}

		void OnGUI()
		{
			if (!visible || uiHidden || !HighLogic.LoadedSceneIsFlight)
			{
				// Dropping the lock here means it cannot stay set while the window is not drawn.
				ReleaseTyping();
				return;
            }

            var previous = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
			// Relayout throws to abandon the pass, so the matrix has to be restored in finally or
			// the rest of the game's GUI would be drawn scaled.
			try
			{
				DrawWindow();
			}
			finally
			{
				GUI.matrix = previous;
			}
		}

		void DrawWindow()
		{
			Event ev = Event.current;

			// A click outside the window, or Enter while typing, takes the focus off
			// the text fields.
			if (ev.type == EventType.MouseDown && !window.Contains(ev.mousePosition) ||
				ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && typingLocked)
				GUIUtility.keyboardControl = 0;

			GUI.skin = HighLogic.Skin;

            // Built on first draw, since they take HighLogic.Skin as their base.
            if (head == null)
                Styles();
            window = GUILayout.Window(windowId, window, Draw, T("#MSL_Aeroshell_UI_Win_title"),
				GUILayout.Width(Width));

			// A section dropping back to a shorter one must shrink the box as well.
			if (contentBottom > 0f && window.height > contentBottom + HighLogic.Skin.window.padding.bottom + 10f)
				window.height = 0f;

            // The window is drawn in scaled coordinates, so keeping it on the screen has to
            // allow for the actual size of the box.
            float screenW = Screen.width / scale, screenH = Screen.height / scale;
            // The whole width stays on screen, but only the top 40 px need to, so the window can
            // hang off the bottom. At scale 2 on a 1920 px screen, screenW is 960.
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, screenW - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, screenH - 40f));

            // The lock follows focus only on Repaint, after the text fields have taken or lost
            // focus in this pass.
            if (Event.current.type == EventType.Repaint)
				LockWhileTyping();
		}

		void Styles()
		{
			// Section switches are buttons with their text to the left; the state is
			// carried by the marker, "[-]" against "[+]".
			head = new GUIStyle(HighLogic.Skin.button);
			head.alignment = TextAnchor.MiddleLeft;
			head.fontStyle = FontStyle.Bold;

			// Plain labels, with the numbers alongside, flat and right aligned.
			label = new GUIStyle(HighLogic.Skin.label);
			label.wordWrap = false;
			label.normal.textColor = new Color(0.78f, 0.80f, 0.82f);

			value = new GUIStyle(label);
			value.alignment = TextAnchor.MiddleRight;
			value.normal.textColor = Color.white;

			done = new GUIStyle(label);
			done.normal.textColor = new Color(0.55f, 0.85f, 0.55f);

			current = new GUIStyle(label);
			current.fontStyle = FontStyle.Bold;
			current.normal.textColor = new Color(1f, 0.82f, 0.30f);

			pending = new GUIStyle(label);
			pending.normal.textColor = new Color(0.6f, 0.6f, 0.6f);

			small = new GUIStyle(label);
			small.wordWrap = true;
			small.fontSize = label.fontSize - 1;

			note = new GUIStyle(small);
			note.normal.textColor = new Color(0.55f, 0.85f, 1f);

			noteRight = new GUIStyle(note);
			noteRight.wordWrap = false;
			noteRight.alignment = TextAnchor.MiddleRight;

			barDone = Solid(new Color(0.45f, 0.75f, 0.45f));
			barCurrent = Solid(new Color(1f, 0.82f, 0.30f));
			barPending = Solid(new Color(0.3f, 0.3f, 0.3f));
		}

		static Texture2D Solid(Color c)
		{
			Texture2D t = new Texture2D(1, 1);
			t.SetPixel(0, 0, c);
			t.Apply();
			return t;
		}

		void Draw(int id)
		{
			// Nothing of the mission on or near the active vessel.
			if (step < 0 || active == null)
            {
				GUILayout.Label(T("#MSL_Aeroshell_UI_Win_none"), small);
			}
			else
			{
				DrawSteps();

				if (Section(ref showFlight, true, "#MSL_Aeroshell_UI_Win_sec_flight", Distance(active.altitude)))
					DrawFlight();

				if (guidance != null && !reached[Parachute])
				{
					if (Section(ref showGuidance, true, "#MSL_Aeroshell_UI_grp_Guidance",
						guidance.guidanceEnabled ? guidance.rangeKm.ToString("F1") + " km" : ""))
						DrawGuidance();
				}

				if (descent != null && Section(ref showDescent, DescentMatters(), "#MSL_Aeroshell_UI_Win_sec_descent", Str(descent, "status")))
					DrawDescent();

				if (rig != null && Section(ref showRover, RoverMatters(), "#MSL_Aeroshell_UI_Win_sec_rover", Str(rig, "status")))
					DrawRover();
			}

			Section(ref showSettings, "#MSL_Aeroshell_UI_Win_sec_settings", showSettings ? "" : "   " + (scale * 100f).ToString("F0") + " %");

			if (showSettings)
				DrawSettings();

			// An empty space gives GetLastRect a rect that ends below the last control.
			GUILayout.Space(0f);

			// Only Repaint has real rects; during Layout they are placeholders.
			if (Event.current.type == EventType.Repaint)
				contentBottom = GUILayoutUtility.GetLastRect().yMax;

			// Last, so the controls above take their clicks before a drag can.
			GUI.DragWindow();
		}

		void DrawSettings()
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(T("#MSL_Aeroshell_UI_Win_ui_scale"), label);
			GUILayout.FlexibleSpace();

			if (GUILayout.Button("-", GUILayout.Width(28f)))
			{
				SetScale(scale - ScaleStep, true);
				Relayout();
			}

			GUILayout.Label((scale * 100f).ToString("F0") + " %", value, GUILayout.Width(52f));

			if (GUILayout.Button("+", GUILayout.Width(28f)))
			{
				SetScale(scale + ScaleStep, true);
				Relayout();
			}

			if (GUILayout.Button(T("#MSL_Aeroshell_UI_Win_reset")))
			{
				SetScale(1f, true);
				Relayout();
			}

			GUILayout.EndHorizontal();
		}

		// Abandons the rest of this GUI pass, so the change is laid out afresh in
		// the next one.
		static void Relayout()
		{
			GUIUtility.ExitGUI();
		}

		// A section the player opens and shuts.
		void Section(ref bool open, string key, string summary)
		{
			GUILayout.Space(3f);

			if (GUILayout.Button((open ? "[-] " : "[+] ") + T(key) + summary, head))
			{
				open = !open;
				Relayout();
			}
		}

		// A section that is open while it matters, until the player opens or shuts
		// it; while shut it carries its summary in the title when that fits.
		bool Section(ref bool? open, bool matters, string key, string summary)
		{
			// Once the player clicks, the section keeps that choice and stops following matters.
			bool o = open ?? matters;
			string title = (o ? "[-] " : "[+] ") + T(key);

			if (!o && summary != "")
			{
				string with = title + "  ·  " + summary;

				// A compact number or a short phase is here; a long one stays with the
				// body.
				if (head.CalcSize(new GUIContent(with)).x <= Width - 28f)
					title = with;
			}

			GUILayout.Space(3f);

			if (GUILayout.Button(title, head))
			{
				open = !o;
				Relayout();
			}

			return o;
		}

		void Pair(string k1, string v1, string k2, string v2)
		{
            // Each column is 166 px; if either pair does not fit, both go on rows of their own.
            const float half = (Width - 28f) / 2f;

			if (!Fits(T(k1), v1, half) || !Fits(T(k2), v2, half))
			{
				RowKey(k1, v1);
				RowKey(k2, v2);
				return;
			}

			GUILayout.BeginHorizontal();
			Cell(T(k1), v1, half);
			GUILayout.Space(8f);
			Cell(T(k2), v2, half);
			GUILayout.EndHorizontal();
		}

		// Whether the name and its value fit side by side in a column this wide.
		bool Fits(string name, string text, float w)
		{
			return label.CalcSize(new GUIContent(name)).x + value.CalcSize(new GUIContent(text)).x + 8f <= w;
		}

		void Cell(string name, string text, float w)
		{
			GUILayout.BeginHorizontal(GUILayout.Width(w));
			GUILayout.Label(name, label);
			GUILayout.FlexibleSpace();
			GUILayout.Label(text, value);
			GUILayout.EndHorizontal();
		}

		void Row(string name, string text)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(name, label);
			GUILayout.FlexibleSpace();
			GUILayout.Label(text, value);
			GUILayout.EndHorizontal();
		}

		void RowKey(string key, string text)
		{
			Row(T(key), text);
		}

		// A stock action that is only there while the part wants it there.
		bool EventButton(PartModule m, string name)
		{
			if (m == null)
				return false;

			BaseEvent e = m.Events[name];

			if (e == null || !e.guiActive || !e.active)
				return false;

			if (GUILayout.Button(e.guiName))
			{
				e.Invoke();
				Relayout();
			}

			// True whenever the button was shown, whether or not it was pressed.
			return true;
		}

		// The time a step happened at, only once it has. After entry interface the
		// times count from it.
		string When(int i)
		{
			if (at[i] < 0)
				return "";

			// Steps after entry are shown as EI plus the time since; a time stamped before entry
			// counts as zero.
			if (at[Entry] >= 0 && i > Entry)
				return "EI+" + KSPUtil.PrintTimeCompact(Math.Max(0, at[i] - at[Entry]), false);

			return KSPUtil.PrintDateCompact(at[i], true, true);
		}

		void DrawSteps()
		{
            Section(ref showSteps, "#MSL_Aeroshell_UI_Win_sec_edl", "   " + (step + 1) + " / " + stepKeys.Length);

			Rect bar = GUILayoutUtility.GetRect(Width - 28f, 8f, GUILayout.ExpandWidth(true));

			if (Event.current.type == EventType.Repaint)
			{
				const float gap = 3f;
				// Nine segments and eight gaps share the bar: 332 px wide gives (332 - 24) / 9,
				// about 34.2 px each.
				float segment = (bar.width - gap * (stepKeys.Length - 1)) / stepKeys.Length;

				for (int i = 0; i < stepKeys.Length; i++)
				{
					Rect r = new Rect(bar.x + i * (segment + gap), bar.y + 1f, segment, 6f);
					Texture2D t = i < step ? barDone : i == step ? barCurrent : barPending;
					GUI.DrawTexture(r, t);
				}
			}

            // The closed section names the step being worked on and what comes next, so
            // the bar is the whole of it until it is opened.
            if (showSteps)
            {
                for (int i = 0; i < stepKeys.Length; i++)
                {
                    GUIStyle style = i < step ? done : i == step ? current : pending;
                    string marker = i < step ? "+  " : i == step ? ">  " : "-  ";
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(marker + T(stepKeys[i]), style);
                    GUILayout.FlexibleSpace();

                    if (reached[i])
                        GUILayout.Label(When(i), style);
                    else if (i == countdownStep)
                        GUILayout.Label(CountdownText(), noteRight);

                    GUILayout.EndHorizontal();
                }
            }
            else
            {
                string line = ">  " + T(stepKeys[step]);
                string since = When(step);

                if (since != "")
                    line += "   " + since;

                GUILayout.BeginHorizontal();
                GUILayout.Label(line, current);
                GUILayout.FlexibleSpace();

                // Touchdown has no next step.
                if (step + 1 < stepKeys.Length)
                    GUILayout.Label(T("#MSL_Aeroshell_UI_Win_next_step") + "  " + T(stepKeys[step + 1]), pending);

                GUILayout.EndHorizontal();
            }

            if (seq != null && payloadOn)
			{
                // The sequencer's status and the countdown go beside the toggle when
                // they fit, and on a line of their own below it when they do not.
                string toggle = " " + T("#MSL_Aeroshell_UI_Auto_EDL");
                string status = seq.autoEDL ? seq.status : "";

                if (status != "" && countdownStep >= 0)
                    status += "   " + CountdownText();

                bool inline = status == "" ||
                    HighLogic.Skin.toggle.CalcSize(new GUIContent(toggle)).x + note.CalcSize(new GUIContent(status)).x + 16f <= Width - 28f;

                GUILayout.BeginHorizontal();
                bool now = GUILayout.Toggle(seq.autoEDL, toggle);

                if (now != seq.autoEDL)
                {
                    seq.autoEDL = now;
                    Relayout();
                }

                GUILayout.FlexibleSpace();

                if (inline && status != "")
                    GUILayout.Label(status, noteRight);

                GUILayout.EndHorizontal();

                if (!inline)
                    GUILayout.Label(status, note);

                // The backshell can be released by hand only after the chute is out and the heat
                // shield is off.
                if (chuteOut && !shieldOn)
                    EventButton(backshellSep, "Decouple");
			}
		}

		void DrawFlight()
		{
			Vessel v = active;

			// Height above ground is only shown below 50 km.
			string g = v.geeForce.ToString("F2") + " g";
			bool lowAlt = v.radarAltitude < 50000.0;

			Pair("#MSL_Aeroshell_UI_Win_speed", v.srfSpeed.ToString("F0") + " m/s",
				"#MSL_Aeroshell_UI_Win_vertical_speed", v.verticalSpeed.ToString("F0") + " m/s");

			if (lowAlt)
				Pair("#MSL_Aeroshell_UI_Win_agl", Distance(v.radarAltitude), "#MSL_Aeroshell_UI_Win_g_load", g);
			else
				RowKey("#MSL_Aeroshell_UI_Win_g_load", g);

			if (inAir)
			{
				double mach = v.mach > 0.0 ? v.mach :
					v.speedOfSound > 1.0 ? v.srfSpeed / v.speedOfSound : 0.0;

				Pair("#MSL_Aeroshell_UI_Win_mach", mach.ToString("F2"), "#MSL_Aeroshell_UI_Win_dynamic_pressure", v.dynamicPressurekPa.ToString("F2") + " kPa");
			}

			if (cruiseRcs.Count > 0 || craneRcs.Count > 0)
			{
				GUILayout.BeginHorizontal();
				RcsToggle(cruiseRcs, "#MSL_Aeroshell_UI_Win_rcs_cruise");
				RcsToggle(craneRcs, "#MSL_Aeroshell_UI_Win_rcs_crane");
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
			}
		}

		// Metres or kilometres, for the values that would otherwise be four digits on one side and six on the other.
		static string Distance(double m)
		{
			// Written with ! so NaN lands in the metre branch. 9999 gives "9999 m", 12345 gives
			// "12.3 km".
			return !(Math.Abs(m) >= 10000.0) ? m.ToString("F0") + " m" : (m / 1000.0).ToString("F1") + " km";
		}

		void DrawGuidance()
		{
			ModuleMSLEntryGuidance g = guidance;

            // The target can be edited while guidance is off, and the bank controlled
            // while it is on.
            bool toggling = g.panelEntry && !g.guidanceEnabled;    // the target while guidance is off
            bool live = g.panelEntry && g.guidanceEnabled;      // and its control

            if (g.guidanceEnabled || g.status != T("#MSL_Aeroshell_UI_off"))
            {
                if (!RoutinePhase(g.status))
				    GUILayout.Label(g.status, note);
            }

            if (toggling)
            {
                g.targetLatitude = AngleField(LatField, "#MSL_Aeroshell_UI_Target_latitude", g.targetLatitude, 90f, ref latText);
                g.targetLongitude = AngleField(LonField, "#MSL_Aeroshell_UI_Target_longitude", g.targetLongitude, 180f, ref lonText);
            }
            else if (!g.guidanceEnabled)
                RowKey("#MSL_Aeroshell_UI_Win_target", g.targetLatitude.ToString("F2") + "°, " + g.targetLongitude.ToString("F2") + "°");

            if (g.guidanceEnabled)
            {
                Pair("#MSL_Aeroshell_UI_Win_range", g.rangeKm.ToString("F1") + " km",
                    "#MSL_Aeroshell_UI_Win_predicted_miss", (g.predictedKm - g.rangeKm).ToString("+0.0;-0.0") + " km");
                Pair("#MSL_Aeroshell_UI_Win_bank_command", g.bankCommand.ToString("F0") + "°",
                    "#MSL_Aeroshell_UI_Win_bank", g.measuredBank.ToString("F0") + "°");
            }

            if (live)
            {
                bool manual = GUILayout.Toggle(g.manualBank, " " + T("#MSL_Aeroshell_UI_Manual_bank"));

                if (manual != g.manualBank)
                {
                    g.manualBank = manual;
                    Relayout();
                }

                if (g.manualBank)
                {
                    Row(T("#MSL_Aeroshell_UI_Manual_bank_angle"), g.manualBankAngle.ToString("F0") + "°");
                    // Rounded to whole degrees between -85 and 85.
                    g.manualBankAngle = Mathf.Round(GUILayout.HorizontalSlider(g.manualBankAngle, -85f, 85f));
                }
            }

            GUILayout.BeginHorizontal();

            if (toggling && GUILayout.Button(T("#MSL_Aeroshell_UI_Enable_guidance")))
            {
                g.EnableGuidance();
                Relayout();
            }

            if (g.guidanceEnabled && GUILayout.Button(T("#MSL_Aeroshell_UI_Disable_guidance")))
            {
                g.DisableGuidance();
                Relayout();
            }

            if (toggling && GUILayout.Button(T("#MSL_Aeroshell_UI_Target_nominal_entry_endpoint")))
            {
                g.SetNominalTarget();
                // Null makes AngleField refill both boxes from the new target even while one is
                // focused.
                latText = lonText = null;
                Relayout();
            }

            GUILayout.EndHorizontal();

            if (g.panelCruiseMasses || g.panelEntryMasses)
            {
                GUILayout.BeginHorizontal();

                if (g.panelCruiseMasses && GUILayout.Button(T("#MSL_Aeroshell_UI_Jettison_two_cruise_balance_masses")))
                {
                    g.JettisonCruiseMasses();
                    Relayout();
                }

                if (g.panelEntryMasses && GUILayout.Button(T("#MSL_Aeroshell_UI_Jettison_six_entry_balance_masses")))
                {
                    g.JettisonEntryMasses();
                    Relayout();
                }

                GUILayout.EndHorizontal();
            }

        }

        // The routine phases of the guidance loop, which get no status line of their own.
        static bool RoutinePhase(string s)
        {
            return s.StartsWith(T("#MSL_Aeroshell_UI_range_control_RCS"), StringComparison.Ordinal) ||
                s.StartsWith(T("#MSL_Aeroshell_UI_entry_attitude_pre_bank_RCS"), StringComparison.Ordinal) ||
                s.StartsWith(T("#MSL_Aeroshell_UI_heading_alignment_RCS"), StringComparison.Ordinal) ||
                s.StartsWith(T("#MSL_Aeroshell_UI_manual_bank_RCS"), StringComparison.Ordinal);
        }

        // A latitude or longitude the player can type into directly. The box carries the
        // text as it stands, so "79." survives while in progress instead of the number
        // being forced back in under the cursor every frame.
        float AngleField(string control, string key, float v, float limit, ref string text)
        {
            // The text is rebuilt from the value whenever the field is not focused, so outside
            // edits show up in it.
            bool focused = GUI.GetNameOfFocusedControl() == control;

			// Not being edited, or reset after the nominal target was set.
			if (!focused || text == null)
                text = v.ToString("F3", CultureInfo.InvariantCulture);

            GUILayout.BeginHorizontal();
            GUILayout.Label(T(key), label);
            GUILayout.FlexibleSpace();
            GUI.SetNextControlName(control);
            text = GUILayout.TextField(text, GUILayout.Width(110f));
            GUILayout.Label("°", label);
            GUILayout.EndHorizontal();

            float parsed;

            // Only what is typed is taken, clamped to the range.
            if (focused && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                v = Mathf.Clamp(parsed, -limit, limit);

            return v;
        }

        // Hiding the window while a field has the keyboard would keep the lock on, so
        // it is dropped here.
        void ReleaseTyping()
        {
            if (!typingLocked)
				return;

            typingLocked = false;
            GUIUtility.keyboardControl = 0;
            InputLockManager.RemoveControlLock(TypingLock);
        }

        void LockWhileTyping()
        {
            string focused = GUI.GetNameOfFocusedControl();
            bool now = focused == LatField || focused == LonField;

            // Only changes reach InputLockManager, so the lock is set or dropped once per change.
            if (now == typingLocked)
                return;

            typingLocked = now;

            if (now)
                InputLockManager.SetControlLock(ControlTypes.KEYBOARDINPUT, TypingLock);
            else
                InputLockManager.RemoveControlLock(TypingLock);
        }

        void DrawDescent()
        {
			bool away = descentVessel != null && descentVessel != active;
			string prop = propMax > 0.0 ? (100.0 * propAmount / propMax).ToString("F0") + " %" : "";

			if (prop != "")
				Pair("#MSL_Aeroshell_UI_Win_phase", Str(descent, "status"), "#MSL_Aeroshell_UI_Win_propellant", prop);
			else
				RowKey("#MSL_Aeroshell_UI_Win_phase", Str(descent, "status"));

			if (away)
				Pair("#MSL_Aeroshell_UI_Win_stage_agl", Distance(descentVessel.radarAltitude),
					"#MSL_Aeroshell_UI_Win_stage_distance", Distance(Vector3d.Distance(descentVessel.CoMD, active.CoMD)));

			if (bridle != null && (Flag(bridle, "lowering") || Num(bridle, "payout") > 0.0))
			{
				// While lowering, the payout and the tension; after that, the state
				// the bridle ended in.
				if (Flag(bridle, "lowering"))
					Pair("#MSL_Aeroshell_UI_Win_bridle_out", Num(bridle, "payout").ToString("F1") + " m",
						"#MSL_Aeroshell_UI_Win_bridle_tension", Num(bridle, "tension").ToString("F1") + " kN");
				else
					RowKey("#MSL_Aeroshell_UI_Win_bridle", Str(bridle, "status"));
			}

			GUILayout.BeginHorizontal();

			// While the sequencer runs the EDL it arms the landing itself.
			if (!(seq != null && payloadOn && seq.autoEDL))
				EventButton(descent, "ArmAutoLanding");

			EventButton(descent, "CancelAutoLanding");
			GUILayout.EndHorizontal();
		}

		// Amount and maximum of the propellant burnt by the first engine found on the
		// stage or the parts below it, summed over all those parts.
		static void Propellant(Part stage, out double amount, out double max)
		{
			amount = max = 0.0;

			int id = 0;
			List<Part> parts = new List<Part>(new[] { stage });

			// At most 256 parts are expanded, going breadth first down the children.
			for (int i = 0; i < parts.Count && i < 256; i++)
			{
				if (id == 0)
				{
					foreach (ModuleEngines e in parts[i].FindModulesImplementing<ModuleEngines>())
					{
						if (e.propellants.Count > 0)
						{
							id = e.propellants[0].id;
							break;
						}
					}
				}

				parts.AddRange(parts[i].children);
			}

			// No engine with a propellant leaves both at zero, and the section then shows no
			// percentage.
			if (id == 0)
				return;

			foreach (Part p in parts)
			{
				PartResource r = p.Resources.Get(id);

				if (r != null)
				{
					amount += r.amount;
					max += r.maxAmount;
				}
			}
		}

        void DrawRover()
		{
			Vessel v = roverVessel;
			bool stowed = Flag(rig, "stowed");

            bool opening = Flag(rig, "MobilityDeploying");
			RowKey("#MSL_Aeroshell_UI_Win_rig", Str(rig, "status"));
            string phase = T(stowed ? opening ? "#MSL_Aeroshell_UI_Win_mobility_deploying" : "#MSL_Aeroshell_UI_Win_mobility_stowed" : "#MSL_Aeroshell_UI_Win_mobility_deployed");

			if (ecMax > 0.0)
				Pair("#MSL_Aeroshell_UI_Win_mobility", phase,
					"#MSL_Aeroshell_UI_Win_electric_charge", (100.0 * ec / ecMax).ToString("F0") + " %");
			else
				RowKey("#MSL_Aeroshell_UI_Win_mobility", phase);

			if (v != null && v.LandedOrSplashed)
			{
				string speed = v.srfSpeed.ToString("F2") + " / " + Num(rig, "maxSpeed").ToString("F2") + " m/s";

				if (!float.IsNaN(targetLat))
				{
					Vector3d target = v.mainBody.GetWorldSurfacePosition(targetLat, targetLon, 0.0) - v.mainBody.position;
					Vector3d here = v.CoMD - v.mainBody.position;
					// Arc length is the radius times the angle in radians: 1° on a 600 km radius
					// is about 10.5 km.
					double dist = v.mainBody.Radius * (Vector3d.Angle(target, here) * Math.PI / 180.0);

					Pair("#MSL_Aeroshell_UI_Win_ground_speed", speed, "#MSL_Aeroshell_UI_Win_target_distance", Distance(dist));
				}
				else
					RowKey("#MSL_Aeroshell_UI_Win_ground_speed", speed);
			}

			// The rig's brake switch, when the rig shows it.
			BaseField brakeField = rig.Fields["brakes"];

			if (brakeField != null && brakeField.guiActive)
			{
				bool before = (bool)brakeField.GetValue(rig);
				bool now = GUILayout.Toggle(before, " " + brakeField.guiName);

				if (now != before)
				{
					brakeField.SetValue(now, rig);
					Relayout();
				}
			}

			// Mobility can be deployed from the powered descent on, or once landed.
			bool mobile = reached[Powered] || (v != null && v.LandedOrSplashed);

            GUILayout.BeginHorizontal();

			if (mobile)
				EventButton(rig, "DeployMobility");

			if (!stowed && !opening)
				EventButton(rig, "EnableRig");

			GUILayout.EndHorizontal();
		}
    }
}
