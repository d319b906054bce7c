/*
 * These xUnit tests fly the entry stack over Mars and check the entry, descent and landing
 * sequencer, the parachute with its lid, risers and message, and the entry guidance. Fly starts
 * the flight scene with an AT block that sets the situation at t = 0. Game.Input then changes
 * situation values, fields, events and actions mid-run, and Game.Seconds advances time before each
 * check. Checks read module status strings and numbers, Game.Log, Part.EffectsPlayed, part counts
 * on the active vessel and model transforms. Space, Air, Entering and East are the situation texts
 * the tests feed in, often edited with Replace.
 */
using System;
using System.Linq;
using MSLAeroshell;
using UnityEngine;
using Xunit;

// Entry, the EDL sequence and the parachute, on the entry stack of Ships/VAB/MSL_Entry.craft.
public class Entry
{
    // Above the atmosphere, then in the air at the mortar's speed and Mach, descending.
    public const string Space = "altitude = 130000\nsrfSpeed = 5800\nverticalSpeed = -1500\nsrf_velocity = -1500, 5600, 0\n";
    /// <summary>
    /// Air gives q = 0.5 * 0.01 * 400^2 = 800 Pa. Its 400 m/s and Mach 1.9 are under the mortar's
    /// 405 m/s and Mach 2.2 gates.
    /// </summary>
    public const string Air = "altitude = 10000\nradarAltitude = 9000\natmDensity = 0.01\nsrfSpeed = 400\nmach = 1.9\nverticalSpeed = -100\nsrf_velocity = 0, 0, 400\n";

    // The entry stack in flight over Mars with the Sun at sun (day side: +x); at is the situation at t = 0.
    public static void Fly(string at, string sun = "2e11, 0, 0")
    {
        // The at text is placed inside the AT block after time and sun, and the block is closed
        // right after it.
        Game.Start(Game.Mars + "scene = FLIGHT\ncraft = Ships/VAB/MSL_Entry.craft\nAT {\ntime = 0\nsun = " + sun + "\n" + at + "}");
    }

    public static Vessel Ship { get { return FlightGlobals.ActiveVessel; } }
    /// <summary>
    /// This counts parts of one name on the active vessel, so a decoupled part drops out of the
    /// count.
    /// </summary>
    static int Count(string part) { return Ship.parts.Count(p => p.partInfo.name == part); }
    static Transform Model(string part, string name) { return Game.Part(part).FindModelTransform(name); }

    [Fact]
    public void EdlFiresTheMortarJettisonsTheHeatShieldAndSeparatesTheArmedPayload()
    {
        Fly(Space);
        var edl = Game.Module<ModuleMSLEDLSequencer>("MSL.Backshell");
        // GetInfo is compared as one whole string, so any change to a threshold or its wording
        // fails here.
        Assert.Equal("Automatic entry, descent and landing sequence.\nMortar fires below 405 m/s once under Mach 2.2, or at any speed under Mach 1.4.\n"
            + "Heat shield jettison below Mach 0.8.\nBackshell separation below 1600 m above ground, arming powered descent.", edl.GetInfo());
        Game.Seconds(0.6f);
        Assert.Contains("entry seen: alt 130000 m", Game.Log);
        Assert.Equal("waiting for mortar: below 405 m/s and Mach 2.2", edl.status);
        // SAS and RCS are switched on first to show that the mortar firing, due within 0.04 s,
        // turns both off.
        Game.Input(Air + "actionGroup = SAS true\nactionGroup = RCS true");
        Game.Seconds(0.04f);
        Assert.Contains("EDL: mortar fire: v=400.0 m/s, Mach 1.90", Game.Log);
        Assert.True(Game.Module<ModuleMSLParachute>("MSL.AS.Parachute").Deployed);
        Assert.False(Ship.ActionGroups[KSPActionGroup.SAS] || Ship.ActionGroups[KSPActionGroup.RCS]);
        Assert.Contains("MSL.Backshell mslMortar 1", Part.EffectsPlayed);
        Assert.Equal("waiting for heat shield jettison: below Mach 0.8", edl.status);
        // Mach 0.7 is under 0.8, yet the heat shield is still aboard after 14.7 s, after the
        // inflate effect, and gone 0.4 s later.
        Game.Input("mach = 0.7");
        Game.Seconds(14.7f);
        Assert.Contains("MSL.Backshell mslChuteInflate 1", Part.EffectsPlayed);
        Assert.Equal(1, Count("MSL.HeatShield"));
        Game.Seconds(0.4f);
        Assert.Equal(0, Count("MSL.HeatShield"));
        Assert.Equal("waiting for backshell separation: below 1600 m AGL", edl.status);
        // 1500 m is under 1600 m AGL. The sky crane is still aboard after 4.7 s and gone 0.4 s
        // later, with powered descent and auto landing armed.
        Game.Input("radarAltitude = 1500");
        Game.Seconds(4.7f);
        Assert.Equal(1, Count("MSL.SkyCrane"));
        Game.Seconds(0.4f);
        Assert.Contains("powered descent armed", Game.Log);
        Assert.Contains("auto landing ARMED", Game.Log);
        Assert.Equal(0, Count("MSL.SkyCrane"));
        Assert.Equal("backshell separated", edl.status);
    }

    [Fact]
    public void EdlWaitsWhileOffSeesEntryByItsSpeedAndFiresOnTheMachFloor()
    {
        // At 500 m/s and Mach 2.4 both mortar gates are missed, and autoEDL starts off, so the
        // status stays off and no entry is logged.
        Fly(Air.Replace("srfSpeed = 400", "srfSpeed = 500").Replace("mach = 1.9", "mach = 2.4") + "field = MSL.Backshell autoEDL false");
        var edl = Game.Module<ModuleMSLEDLSequencer>("MSL.Backshell");
        Game.Seconds(1f);
        Assert.Equal("off", edl.status);
        Assert.DoesNotContain("entry seen", Game.Log);
        Game.Input("field = MSL.Backshell autoEDL true");
        Game.Seconds(1f);
        // Entry is seen at 10000 m with v = 500, well below the 130000 m of Space.
        Assert.Contains("entry seen: alt 10000 m, v=500.0", Game.Log);
        Assert.DoesNotContain("mortar fire", Game.Log);
        // Mach 1.3 is under the 1.4 floor, so the mortar fires at 420 m/s even though that is
        // above 405.
        Game.Input("srfSpeed = 420\nmach = 1.3");
        Game.Seconds(0.04f);
        Assert.Contains("EDL: mortar fire: v=420.0 m/s, Mach 1.30", Game.Log);
    }

    [Fact]
    public void ParachuteOpensOverItsTimesDragsByAirspeedAndIsCut()
    {
        Fly(Air);
        var chute = Game.Module<ModuleMSLParachute>("MSL.AS.Parachute");
        Part part = Game.Part("MSL.AS.Parachute");
        // The mass is 0.01 t plus the 57.5 kg packed chute, 0.0575 t.
        Assert.Equal(0.01f + 0.0575f, part.mass, 5);
        Assert.Equal(27f, part.GetModuleCosts(0f));
        Assert.Contains("Deployed diameter: 21.35 m\nDrag coefficient: 0.624\nPacked mass: 57.5 kg", chute.GetInfo());
        Assert.False(Model("MSL.AS.Parachute", "MSL_DGB_canopy").gameObject.activeSelf);
        // Deploy hides the lid and shows the canopy at once, before any time passes.
        Game.Input("event = MSL.AS.Parachute Deploy");
        Assert.False(Model("MSL.AS.Parachute", "PCC_Lid").gameObject.activeSelf);
        Assert.True(Model("MSL.AS.Parachute", "MSL_DGB_canopy").gameObject.activeSelf);
        Game.Seconds(0.6f);
        Assert.Equal("line stretch", chute.status);
        // Line stretch: the area grows to the 3 m disc over 1.135 s; q = 0.5 * 0.01 * 400^2 = 800 Pa.
        Assert.Equal(0.624 * 800 * Mathf.PI * 9 / 4 * 0.6 / 1.135 / 1000, chute.dragKN, 1);
        Game.Seconds(1.2f);
        Assert.Equal("deployed", chute.status);
        Assert.Equal(new[] { "MSL_DGB_line_stretch", "MSL_DGB_inflate" }, Model("MSL.AS.Parachute", "MSL_DGB_canopy").GetComponent<Animation>().played);
        // At full diameter the drag is 0.624 * 800 Pa * (pi * 21.35^2 / 4 = 358.0 m2), about 178.7
        // kN.
        Assert.Equal(0.624 * 800 * Mathf.PI * 21.35 * 21.35 / 4 / 1000, chute.dragKN, 1);
        // q follows srf_velocity: at 200 m/s it is 0.5 * 0.01 * 200^2 = 200 Pa, so the drag falls
        // to a quarter, about 44.7 kN.
        Game.Input("srf_velocity = 0, 0, 200");
        Game.Seconds(0.02f);
        Assert.Equal(0.624 * 200 * Mathf.PI * 21.35 * 21.35 / 4 / 1000, chute.dragKN, 1);
        Game.Input("action = MSL.AS.Parachute CutAction");
        Game.Seconds(0.02f);
        // After the cut the drag is zero and the canopy is hidden.
        Assert.Equal("cut", chute.status);
        Assert.Equal(0f, chute.dragKN);
        Assert.False(Model("MSL.AS.Parachute", "MSL_DGB_canopy").gameObject.activeSelf);
    }

    [Fact]
    public void ParachuteArmedWhileClimbingFiresOnTheWayDownAndCutsItselfOnLanding()
    {
        // While climbing at 5 m/s the deployed chute waits armed. At -5 m/s it is fully deployed
        // within 2 s, and landing at 0.2 m/s cuts it.
        Fly(Air.Replace("verticalSpeed = -100", "verticalSpeed = 5"));
        var chute = Game.Module<ModuleMSLParachute>("MSL.AS.Parachute");
        Game.Input("event = MSL.AS.Parachute Deploy");
        Game.Seconds(0.1f);
        Assert.Equal("armed, waiting for descent", chute.status);
        Game.Input("verticalSpeed = -5");
        Game.Seconds(2f);
        Assert.Equal("deployed", chute.status);
        Game.Input("landed = true\nsrfSpeed = 0.2");
        Game.Seconds(0.02f);
        Assert.Equal("cut", chute.status);
    }

    [Fact]
    public void LidFliesOffWithFlashBurstsAndRecoilAndIsRemovedAfterItsLifetime()
    {
        // The lifetime field sets how long the ejected lid copy lasts, here 2 s.
        Fly(Air + "field = MSL.AS.Parachute lifetime 2");
        Game.Seconds(0.6f);
        Part chute = Game.Part("MSL.AS.Parachute");
        Vector3 v0 = chute.Rigidbody.velocity;
        Game.Input("event = MSL.AS.Parachute Deploy");
        Game.Seconds(0.02f);
        // The dot product of the eject axis with the airflow along z is 0, and q is the 800 Pa of
        // Air.
        Assert.Contains("PCC lid ejected: axis . airflow 0.00, speed 400 m/s, density 0.0100, q 800 Pa", Game.Log);
        GameObject flash = GameObject.Find("MSL mortar flash");
        Assert.Equal(chute.transform, flash.transform.parent);
        Assert.NotNull(flash.GetComponent<Light>());
        Assert.All(new[] { "MSL mortar flame", "MSL mortar smoke" }, n => Assert.True(GameObject.Find(n).GetComponent<ParticleSystem>().isPlaying));
        Game.Seconds(0.1f);
        // The recoil: the vessel's mass times 0.743 m/s, pushed on the part's body over 0.04 s, against the eject axis (down),
        // so the vessel, held together, gains 0.743 m/s.
        Assert.Equal(0.743f, chute.Rigidbody.velocity.y - v0.y, 2);
        Transform lid = GameObject.Find("MSL PCC lid (ejected)").transform;
        Assert.True(Vector3.Distance(lid.position, chute.transform.position) > 1f);
        // After 0.1 s the flash has lost its light. Its object is gone by 1.62 s, while the lid
        // copy lasts its 2 s lifetime and is gone by 2.12 s.
        Assert.Null(flash.GetComponent<Light>());
        Game.Seconds(1.5f);
        Assert.True(flash == null);
        Assert.NotNull(GameObject.Find("MSL PCC lid (ejected)"));
        Game.Seconds(0.5f);
        Assert.Null(GameObject.Find("MSL PCC lid (ejected)"));
        Assert.Contains("PCC lid copy removed after 2.0 s", Game.Log);
    }

    [Fact]
    public void LidHiddenAtLoadMakesNoEjection()
    {
        Fly(Air);
        // A lid already hidden at load counts as gone, so nothing is ejected and nothing is
        // logged.
        Model("MSL.AS.Parachute", "PCC_Lid").gameObject.SetActive(false);
        Game.Seconds(1f);
        Assert.DoesNotContain("PCC lid ejected", Game.Log);
    }

    [Fact]
    public void MessageIsSetInTheEditorAndSpelledOnTheCanopyInFlight()
    {
        Game.Start("scene = EDITOR\ncraft = Ships/VAB/MSL_Entry.craft");
        var msg = Game.Module<ModuleMSLParachuteMessage>("MSL.AS.Parachute");
        Assert.Equal("none", msg.messageDisplay);
        Game.Input("event = MSL.AS.Parachute SetMessageEvent");
        Assert.Equal("Parachute message", PopupDialog.Open[0].dialog.title);
        // The popup holds an EDITOR_UI lock under MSLParachuteMessage until Apply releases it.
        Assert.Equal(ControlTypes.EDITOR_UI, InputLockManager.GetControlLock("MSLParachuteMessage"));
        PopupDialog.Open[0].Type("dare //mighty| {things}|\u00e9");
        Game.Input("popupClick = Apply");
        // The typed text is cleaned: // becomes /, braces become parentheses and the non-ASCII
        // character becomes ?.
        Assert.Equal("dare /mighty| (things)|?", msg.message);
        Assert.Equal("dare /mi | (things) | ?", msg.messageDisplay);
        Assert.Equal(ControlTypes.None, InputLockManager.GetControlLock("MSLParachuteMessage"));
        // Cancel keeps the message even after other text was typed. Clear then empties it, and the
        // display returns to none.
        Game.Input("event = MSL.AS.Parachute SetMessageEvent\npopupType = other\npopupClick = Cancel");
        Assert.Equal("dare /mighty| (things)|?", msg.message);
        Game.Input("event = MSL.AS.Parachute SetMessageEvent\npopupClick = Clear");
        Assert.Equal("", msg.message);
        Assert.Equal("none", msg.messageDisplay);

        // In flight the canopy's one panel (column 0, gore 0, third disk panel: the first ring) shows bit 6 of the first character.
        Fly(Air + "field = MSL.AS.Parachute message D");
        Vector2[] prefab = Game.Part("MSL.AS.Parachute").partInfo.partPrefab.FindModelTransform("MSL_DGB_canopy").GetComponent<MeshFilter>().sharedMesh.uv;
        Vector2[] uv = Model("MSL.AS.Parachute", "MSL_DGB_canopy").GetComponent<MeshFilter>().sharedMesh.uv;
        // The flight canopy's UVs equal the prefab's, shifted 7/16 along x.
        Assert.Equal(prefab.Select(u => u.x + 7f / 16f), uv.Select(u => u.x));
    }

    [Fact]
    public void RisersRunFromTheAnchorsToTheCanopyOnceTheLidIsGoneAndTheGlowDimsAtNight()
    {
        Fly(Air, "-2e11, 0, 0");
        LineRenderer[] lines = Game.Part("MSL.AS.Parachute").GetComponentsInChildren<LineRenderer>();
        Game.Seconds(0.1f);
        Assert.Equal(3, lines.Length);
        // There are three risers, and all stay off until the lid is gone.
        Assert.All(lines, l => Assert.False(l.enabled));
        Game.Input("event = MSL.AS.Parachute Deploy");
        Game.Seconds(0.02f);
        Transform canopy = Model("MSL.AS.Parachute", "MSL_DGB_canopy");
        for (int i = 0; i < 3; i++)
        {
            Assert.True(lines[i].enabled);
            Assert.Equal(Model("MSL.AS.Parachute", "parachuteAnchor_" + (i + 1)).position, lines[i].GetPosition(0));
            // Each riser runs from its anchor, parachuteAnchor_1 to _3, to the canopy point 1.349
            // along the canopy's local z.
            Assert.Equal(canopy.TransformPoint(0f, 0f, 1.349f), lines[i].GetPosition(1));
        }
        Material glow = canopy.GetComponent<Renderer>().sharedMaterial;
        // With the sun at -x the craft is on the night side and _EmissiveColor is black. Moving
        // the sun to +x lights it to (0.5, 0.4, 0.3).
        Assert.Equal(new Color(0f, 0f, 0f, 1f), glow.GetColor("_EmissiveColor"));
        Game.Input("sun = 2e11, 0, 0");
        Game.Seconds(0.02f);
        Assert.Equal(new Color(0.5f, 0.4f, 0.3f, 1f), glow.GetColor("_EmissiveColor"));
    }

    // Entry at 60 km over (0, 0) with the body's density, heading east (or west) 12 degrees down.
    public const string Entering = "altitude = 60000\natmDensity = 0.000068\nmach = 25\nverticalSpeed = -1100\n";
    static string East(double speed, int sign = 1)
    {
        // -0.2079 and 0.9781 are the sine and cosine of 12 degrees, so the velocity has magnitude
        // speed, points 12 degrees down, and heads west when sign is -1. Invariant keeps a dot as
        // the decimal mark whatever the culture.
        return FormattableString.Invariant($"srfSpeed = {speed}\nsrf_velocity = {-0.2079 * speed}, 0, {sign * 0.9781 * speed}\n");
    }

    [Fact]
    public void GuidanceReplansTheBankEachSecondSteersThroughFlyByWireAndJettisonsTheMasses()
    {
        Fly(Entering + East(5500));
        var g = Game.Module<ModuleMSLEntryGuidance>("MSL.Backshell");
        Game.Input("event = MSL.CruiseStage Decouple\naction = MSL.Backshell EnableAction");
        // 20 m/s2 of drag for half a second.
        for (int i = 1; i <= 25; i++) { Game.Input(East(5500 - 0.4 * i)); Game.Seconds(0.02f); }
        // From the 20 m/s2 the guidance must estimate a Cd above 1.85 and an L/D below 0.23. It
        // must also fly with RCS, use the sky crane as reference part, drop the CBMD masses and
        // give nonzero control.
        Assert.True(g.guidanceEnabled);
        Assert.Equal("range control (RCS)", g.status);
        Assert.Equal(0, Count("MSL.CBMD"));
        Assert.True(g.estimatedCd > 1.85f && g.measuredLiftDrag < 0.23f);
        Assert.Equal(180f, Math.Abs(g.measuredBank), 1);
        Assert.True(Ship.ActionGroups[KSPActionGroup.RCS]);
        Assert.Equal(Game.Part("MSL.SkyCrane"), Ship.GetReferenceTransformPart());
        Assert.NotEqual(Vector3.zero, new Vector3(Ship.ctrlState.pitch, Ship.ctrlState.roll, Ship.ctrlState.yaw));
        float predicted = g.predictedKm, bank = g.bankCommand;
        // Turning the heading west flips the measured bank from 180 to 0. The prediction is
        // unchanged 0.4 s later and replanned by 0.6 s.
        Game.Input(East(5000, -1));
        Game.Seconds(0.4f);
        Assert.Equal(predicted, g.predictedKm);
        Assert.Equal(0f, g.measuredBank, 1);
        Game.Seconds(0.2f);
        Assert.NotEqual(predicted, g.predictedKm);
        // The command slews at 10 deg/s at most.
        Assert.InRange(Math.Abs(g.bankCommand - bank), 1f, 6.01f);
        Game.Input("event = MSL.Backshell SetNominalTarget");
        Game.Seconds(1f);
        // Downrange by the 45 degree prediction plus the terminal range.
        Assert.InRange(g.rangeKm - (g.PredictRange(45) + 12000) / 1000, -1, 1);
        // At 700 m/s the EBMD masses are gone and the status turns to heading alignment.
        Game.Input(East(700));
        Game.Seconds(0.1f);
        Assert.Equal(0, Count("MSL.EBMD"));
        Assert.Equal("heading alignment (RCS)", g.status);
        // Deploying the chute in air of density 0.01 ends the guidance and switches RCS off.
        Game.Input("atmDensity = 0.01\naction = MSL.AS.Parachute DeployAction");
        Game.Seconds(0.04f);
        Assert.False(g.guidanceEnabled || Ship.ActionGroups[KSPActionGroup.RCS]);
        Assert.Equal("complete, parachute deployed", g.status);
    }

    [Fact]
    public void GuidanceRefusesWithoutSixEntryMassesAndEndsWhenTheHeatShieldGoes()
    {
        Fly(Entering + East(5500));
        var g = Game.Module<ModuleMSLEntryGuidance>("MSL.Backshell");
        Game.Input("event = MSL.Backshell EnableGuidance");
        Game.Seconds(0.1f);
        // Disabling the guidance sets the status to off and leaves pitch, roll and yaw at zero.
        Game.Input("action = MSL.Backshell DisableAction");
        Game.Seconds(0.04f);
        Assert.Equal("off", g.status);
        Assert.Equal(Vector3.zero, new Vector3(Ship.ctrlState.pitch, Ship.ctrlState.roll, Ship.ctrlState.yaw));
        // Decoupling the heat shield while the guidance is enabled ends it.
        Game.Input("event = MSL.Backshell EnableGuidance\nevent = MSL.HeatShield Decouple");
        Game.Seconds(0.04f);
        Assert.False(g.guidanceEnabled);
        Assert.Equal("complete, heat shield separated", g.status);
        // With one EBMD gone, fewer than six entry masses remain, so enabling is refused at once,
        // with no time passing.
        Game.Input("action = MSL.Backshell CruiseAction\nevent = MSL.EBMD Decouple\nevent = MSL.Backshell EnableGuidance");
        Assert.False(g.guidanceEnabled);
        Assert.Equal("requires six entry balance masses", g.status);
        // EntryAction leaves no CBMD or EBMD aboard 0.1 s later.
        Game.Input("action = MSL.Backshell EntryAction");
        Game.Seconds(0.1f);
        Assert.Equal(0, Count("MSL.CBMD") + Count("MSL.EBMD"));
    }
}
