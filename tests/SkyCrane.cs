/*
 * Tests drive a simulated game: Game.Start loads a scene from config text, Game.Input sends
 * commands, and Game.Seconds advances time before the asserts read module fields, parts, joints or
 * drawn lines. Fly appends caller lines inside the AT block of a flight of the sky crane craft
 * over Mars. The two Engines helpers fetch the four landing engines by indexed name, or send all
 * four the same event. The tests cover throttle and nozzle splitting under a control command,
 * mount variants in the editor, the powered descent phases and their cancelling, and the bridle
 * lowering and cutting the rover.
 */
using System.Linq;
using MSLCuriosity;
using MSLSkyCrane;
using UnityEngine;
using Xunit;

// The descent stage in flight (Ships/VAB/SkyCrane.craft: four landing engines, two MSL.SC.RCS and the
// test rover on the bottom node) and its engine mounts in the editor.
public class SkyCrane
{
    // Latitude 90 puts the body's up along the stage's own up.
    static void Fly(string at)
    {
        // The caller's text lands before the closing brace of the AT block, so lines such as
        // throttle, radarAltitude or srf_velocity set the starting state alongside time and
        // latitude.
        Game.Start(Game.Mars + "scene = FLIGHT\ncraft = Ships/VAB/SkyCrane.craft\nAT {\ntime = 0\nlatitude = 90\nactionGroup = RCS true\n" + at + "\n}");
    }

    /// <summary>
    /// Engines come back in index order 0 to 3, the order the throttle array in the pitch test is
    /// compared in.
    /// </summary>
    static ModuleEngines[] Engines() { return Enumerable.Range(0, 4).Select(i => Game.Module<ModuleEngines>("MSL.SC.MLE#" + i)).ToArray(); }
    /// <summary>
    /// Sends the named event to each of the four engines as a separate input.
    /// </summary>
    static void Engines(string evt) { for (int i = 0; i < 4; i++) Game.Input("event = MSL.SC.MLE#" + i + " " + evt); }

    [Fact]
    public void ControlSplitsTheThrottleByTheCommandAndHoldsTheRcsWhileBurning()
    {
        Fly("throttle = 0.9");
        var ctl = Game.Module<ModuleMSLDescentControl>("MSL.SkyCrane");
        var rcs = new[] { Game.Module<ModuleRCS>("MSL.SC.RCS"), Game.Module<ModuleRCS>("MSL.SC.RCS#1") };
        ModuleEngines[] engines = Engines();
        Vector3 pos, neg;
        Engines("Activate");
        Game.Seconds(0.06f);
        // With no command each engine runs at the plain 0.9 throttle, shown as 90 %.
        Assert.All(engines, e => Assert.Equal(90f, e.independentThrottlePercentage, 3));
        // The RCS modules stay disabled while the engines burn, even with the RCS group on.
        Assert.All(rcs, r => Assert.False(r.rcsEnabled));
        ctl.GetPotentialTorque(out pos, out neg);
        // Differential throttle gives pitch torque equal in both directions.
        Assert.True(pos.x > 0f && pos == neg);

        // Full pitch with maxSplit 0.85: shares (1 ± 0.85) / 4 between the front pair and the back pair, the front
        // pair capped at 100 %.
        Game.Input("pitch = 1");
        Game.Seconds(0.1f);
        // Shares are (1 + 0.85) / 4 = 0.4625 and (1 - 0.85) / 4 = 0.0375; with the front pair
        // raised to 100 %, the back pair keeps the ratio 0.0375 / 0.4625 = 0.08108, giving 8.108
        // %.
        Assert.Equal(new[] { 100f, 100f, 8.108f, 8.108f }, engines.Select(e => (float)System.Math.Round(e.independentThrottlePercentage, 3)));

        Engines("Shutdown");
        Game.Seconds(0.04f);
        // Once every engine is shut down the RCS is enabled again, independent throttle is dropped
        // and no torque is offered.
        Assert.All(rcs, r => Assert.True(r.rcsEnabled));
        Assert.All(engines, e => Assert.False(e.independentThrottle));
        ctl.GetPotentialTorque(out pos, out neg);
        Assert.Equal(Vector3.zero, pos);
    }

    [Fact]
    public void OneEngineWithSeveralNozzlesIsSplitByItsThrustMultipliers()
    {
        // A vessel of a single cluster engine part, so all control must come from one engine's
        // nozzles.
        Game.Start(Game.Mars + "scene = FLIGHT\nVESSEL {\nPART {\npart = MSL.SC.Cluster_1\n}\n}\nAT {\ntime = 0\nlatitude = 90\nthrottle = 1\n}");
        var engine = Game.Module<ModuleEngines>("MSL.SC.Cluster");
        Game.Input("event = MSL.SC.Cluster Activate");
        Game.Seconds(0.06f);
        // Without a command the four nozzles share thrust equally, 0.25 each.
        Assert.Equal(new[] { 0.25f, 0.25f, 0.25f, 0.25f }, engine.thrustTransformMultipliers);
        Game.Input("yaw = 1");
        Game.Seconds(0.04f);
        // Yaw spreads the multipliers by more than 0.1, while their sum stays 1 to four decimals
        // and the engine's independent throttle stays off.
        Assert.True(engine.thrustTransformMultipliers.Max() - engine.thrustTransformMultipliers.Min() > 0.1f);
        Assert.Equal(1f, engine.thrustTransformMultipliers.Sum(), 4);
        Assert.False(engine.independentThrottle);
    }

    [Fact]
    public void MountTakesTheVariantOfItsNodeWithItsCounterpartAndItsPoses()
    {
        // The editor stage already carries mounts on engine2 and engine4, each listed as the
        // other's symmetry counterpart.
        Game.Start(@"scene = EDITOR
VESSEL {
PART {
part = MSL.SkyCrane_1
link = MSL.SC.MLE_2
link = MSL.SC.MLE_3
attN = engine2,MSL.SC.MLE_2
attN = engine4,MSL.SC.MLE_3
}
PART {
part = MSL.SC.MLE_2
pos = -0.9, -0.1, 0.9
sym = MSL.SC.MLE_3
}
PART {
part = MSL.SC.MLE_3
pos = 0.9, -0.1, -0.9
sym = MSL.SC.MLE_2
}
}");
        // After one mount is attached to engine1, both it and the part named MSL.SC.MLE#1 are
        // expected to carry the Right variant.
        Game.Input("attach = MSL.SC.MLE top MSL.SkyCrane engine1");
        Game.Seconds(0.06f);
        foreach (string mle in new[] { "MSL.SC.MLE", "MSL.SC.MLE#1" })
        {
            Assert.Equal("Right", Game.Module<ModulePartVariants>(mle).SelectedVariant.Name);
            // The Right pose cants the nozzle the other way from the model's.
            Assert.Equal(0.1227878f, Game.Part(mle).FindModelTransform("thrustTransform").localRotation.z, 6);
        }
    }

    [Fact]
    public void MountWithTheWrongPoseCountOnlyWarns()
    {
        // The Left variant gives two poses, while the model has one thrustTransform.
        Game.Start("scene = EDITOR\nVESSEL {\nPART {\npart = MSL.SC.MLE_1\nMODULE {\nname = ModuleMSLMLEMount\nvariantPoses = Left: 0 0 0 0 0 0 1; 0 0 0 0 0 0 1\n}\n}\n}");
        // The mismatch is only logged as a warning naming both counts.
        Assert.Contains("[WRN] [MSL] MSL.SC.MLE: 2 poses for 1 thrustTransform transforms", Game.Output.ToString());
        // The transform stays at (0, -0.15, 0), so neither pose is applied.
        Assert.Equal(new Vector3(0f, -0.15f, 0f), Game.Part("MSL.SC.MLE").FindModelTransform("thrustTransform").localPosition);
    }

    [Fact]
    public void PoweredDescentFliesEachPhaseToDone()
    {
        // Starts 1500 m above ground, falling at 60 m/s.
        Fly("radarAltitude = 1500\nsrf_velocity = 0, -60, 0");
        var auto = Game.Module<ModuleMSLPoweredDescent>("MSL.SkyCrane");
        var ctl = Game.Module<ModuleMSLDescentControl>("MSL.SkyCrane");
        var bridle = Game.Module<ModuleMSLBridle>("MSL.SkyCrane");
        // The info text gives the thresholds the sky crane phase later uses: 21 m and 0.75 m/s,
        // then flyaway to 650 m.
        Assert.Contains("from 21 m above ground, descending at 0.75 m/s.\nFlyaway to 650 m", auto.GetInfo());

        // A part of the backshell's name still aboard holds ignition; the delay counts from its going.
        Game.Input("field = MSL.SkyCrane backshellPart MSL.SC.RCS\naction = MSL.SkyCrane ArmAction");
        // MSL.SC.RCS is aboard the craft, so arming waits.
        Assert.Equal("armed, waiting for backshell separation", auto.status);
        Game.Seconds(2f);
        // Renaming the field to a name not aboard counts as separation and starts the ignition
        // delay.
        Game.Input("field = MSL.SkyCrane backshellPart MSL.Backshell");
        Game.Seconds(0.9f);
        // Still ARMED 0.9 s after separation but powered by 1.1 s, so ignition falls between the
        // two.
        Assert.Equal("ARMED", auto.phase);
        Game.Seconds(0.2f);
        Assert.Equal("powered descent", auto.status);
        Assert.All(Engines(), e => Assert.True(e.EngineIgnited));
        // Powered descent takes over throttle and command through the control module's override
        // fields.
        Assert.True(ctl.overrideThrottle != null && ctl.overrideCommand != null);

        // Just above 21 m at 0.75 m/s down, matching the info text, the phase turns to sky crane
        // and the bridle starts lowering.
        Game.Input("radarAltitude = 21.2\nsrf_velocity = 0, -0.75, 0");
        Game.Seconds(0.1f);
        Assert.Equal("sky crane", auto.status);
        Assert.True(bridle.lowering);
        Game.Seconds(2f);
        Assert.Equal("deploying mobility", Game.Module<ModuleCuriosityRig>("MSL.TestRover").status);

        // The rover is down; the stage, unloaded, climbs and eases off, so the line goes slack.
        Game.Input("srf_velocity = 0, 2, 0\nvessel = MSL Test Rover\nlanded = true");
        // Within 3 s of the rover landing, the stage is in flyaway and the bridle is cut.
        Game.Seconds(3f);
        Assert.Equal("flyaway", auto.status);
        Assert.True(bridle.cut);
        Game.Seconds(20f);
        Assert.Equal("done", auto.status);
        // After flyaway the phase ends as done with a flyaway end log line, engines off and the
        // throttle override released.
        Assert.Contains("flyaway end: 6", Game.Log);
        Assert.All(Engines(), e => Assert.False(e.EngineIgnited));
        Assert.Null(ctl.overrideThrottle);
    }

    [Fact]
    public void CancelHandsControlBack()
    {
        Fly("radarAltitude = 1500");
        var auto = Game.Module<ModuleMSLPoweredDescent>("MSL.SkyCrane");
        var ctl = Game.Module<ModuleMSLDescentControl>("MSL.SkyCrane");
        // Arms through the part event rather than the action; 1.1 s later the phase is POWERED.
        Game.Input("event = MSL.SkyCrane ArmAutoLanding");
        Game.Seconds(1.1f);
        Assert.Equal("POWERED", auto.phase);
        Game.Input("event = MSL.SkyCrane CancelAutoLanding");
        Game.Seconds(0.1f);
        // Cancelling clears both overrides and shows the arm event again.
        Assert.Equal("Off", auto.status);
        Assert.Null(ctl.overrideThrottle);
        Assert.Null(ctl.overrideCommand);
        Assert.True(auto.Events["ArmAutoLanding"].guiActive);
    }

    [Fact]
    public void BridleLowersTheRoverOnItsOwnVesselToFullLengthThenCuts()
    {
        // Hovering on half throttle, so the rover hangs on the lines once they are out.
        Fly("throttle = 0.5");
        Engines("Activate");
        var bridle = Game.Module<ModuleMSLBridle>("MSL.SkyCrane");
        Part stage = Game.Part("MSL.SkyCrane"), rover = Game.Part("MSL.TestRover");
        // The rover is split onto its own vessel at once, before any time passes.
        Game.Input("event = MSL.SkyCrane StartLowering");
        Assert.NotEqual(stage.vessel, rover.vessel);
        Assert.Equal("rover released", bridle.status);
        Game.Seconds(0.02f);
        // One 0.02 s step later the stage holds three joints and the status reads lowering.
        Assert.Equal(3, stage.GetComponents<ConfigurableJoint>().Length);
        Assert.Equal("lowering", bridle.status);
        float start = bridle.payout;
        Game.Seconds(2f);
        // 1.5 m paid out in 2 s is 0.75 m/s.
        Assert.Equal(start + 1.5f, bridle.payout, 2);
        LineRenderer line = GameObject.Find("MSL_Bridle_2").GetComponent<LineRenderer>();
        // The bridle line runs from the stage's bridleExit to within 0.5 m of the rover.
        Assert.Equal(stage.FindModelTransform("bridleExit").position, line.GetPosition(0));
        Assert.True(Vector3.Distance(rover.transform.position, line.GetPosition(1)) < 0.5f);
        Assert.Equal(160, GameObject.Find("MSL_Umbilical").GetComponent<LineRenderer>().positionCount);
        Game.Seconds(8f);
        // Payout stops at 7.5 m, and the hanging rover keeps the line under tension.
        Assert.Equal(7.5f, bridle.payout);
        Assert.Equal("full length", bridle.status);
        Assert.True(bridle.tension > 0f);

        Game.Input("event = MSL.SkyCrane Cut");
        Game.Seconds(0.02f);
        // Cutting removes every joint and the bridle line in one step, while the umbilical line
        // outlives it by under 2.5 s.
        Assert.Empty(stage.GetComponents<ConfigurableJoint>());
        Assert.Null(GameObject.Find("MSL_Bridle_2"));
        Assert.Equal("cut", bridle.status);
        Assert.NotNull(GameObject.Find("MSL_Umbilical"));
        Game.Seconds(2.5f);
        Assert.Null(GameObject.Find("MSL_Umbilical"));
    }

    [Fact]
    public void BridleWithNothingBelowSaysSo()
    {
        // A lone sky crane part with nothing attached below it.
        Game.Start(Game.Mars + "scene = FLIGHT\nVESSEL {\nPART {\npart = MSL.SkyCrane_1\n}\n}");
        Game.Input("event = MSL.SkyCrane StartLowering\nprint = menu");
        Assert.Contains("  Bridle: no rover attached", Game.Output.ToString());
    }
}
