/*
 * Tests the rover's modules by starting a fresh game from a scenario string, feeding it inputs as
 * text lines, stepping time, and then reading module fields, hinge joints and posted messages.
 * Flight and Editor build the scenario, and every lookup helper searches the game that Game.Start
 * last built. Game.Start restores the plug-in's static fields, so each test must start its own
 * game before any lookup. The arm tests go through Op, which fires one event and steps in 0.02 s
 * slices until that operation's final message appears.
 */
using System.Collections.Generic;
using System.Linq;
using MSLCuriosity;
using UnityEngine;
using Xunit;

// The rover's modules in flight and in the editor.
public class Rover
{
    // A small body keeps its surface exact in single floats. The rover stands at its pole, its wheels on the
    // ground 1 m below its origin; x is its forward, z its left.
    const string Pole = @"BODY {
name = Mars
radius = 1000
gravParameter = 3.7e6
BIOME {
name = Pole
latitude = 80, 90
}
}
";
    /// <summary>
    /// The link lines join the rover to wheel parts _2 and _3, and the attN lines seat them at
    /// nodes WheelL1 and WheelR3. Flight adds PART entries with these same two ids, so a change
    /// here must be matched there.
    /// </summary>
    const string Wheels = "link = MSL.Curiosity.Wheel_2\nattN = WheelL1,MSL.Curiosity.Wheel_2\nlink = MSL.Curiosity.Wheel_3\nattN = WheelR3,MSL.Curiosity.Wheel_3\n";

    // The rover in flight, landed, with its rig's persistent values and, when asked, two wheels; a moment later.
    static void Flight(string rig = "", bool wheels = false)
    {
        // The rig text goes inside the rig's MODULE node as one value per line, so each value must
        // end in a newline. The AT node puts the rover landed at latitude 90 and altitude 1, which
        // is the Pole biome with the wheels resting on the ground.
        Game.Start(Pole + "scene = FLIGHT\nVESSEL {\nship = Rover\nPART {\npart = MSL.Curiosity_1\n" + (wheels ? Wheels : "")
            + "MODULE {\nname = ModuleCuriosityRig\n" + rig + "}\n}\n"
            + (wheels ? "PART { part = MSL.Curiosity.Wheel_2 }\nPART { part = MSL.Curiosity.Wheel_3 }\n" : "")
            + "}\nAT { time = 0\nlanded = true\nlatitude = 90\naltitude = 1 }");
        // Steps the game a short while so that the modules have started before the test reads
        // them.
        Game.Seconds(0.1f);
    }

    /// <summary>
    /// Appends "_1" to the given part name, so the default builds MSL.Curiosity_1 and the
    /// missing-links test builds MSL.Curiosity.Bare_1.
    /// </summary>
    static void Editor(string part = "MSL.Curiosity") { Game.Start("scene = EDITOR\nVESSEL {\nship = Rover\nPART { part = " + part + "_1 }\n}"); }

    /// <summary>
    /// Looks the module up on every read, so it always returns the module of the game that was
    /// started last.
    /// </summary>
    static ModuleCuriosityRig Rig { get { return Game.Module<ModuleCuriosityRig>("MSL.Curiosity"); } }
    static ModuleCuriosityExperiment Experiment(string id)
    {
        // First throws when no experiment carries that id, so a wrong id makes the test fail
        // before its asserts.
        return Game.Part("MSL.Curiosity").FindModulesImplementing<ModuleCuriosityExperiment>().First(e => e.experimentID == id);
    }
    static HingeJoint Joint(string link)
    {
        // Returns null once the rig has removed the joint; the tests that disable the rig, pack
        // the vessel or turn on warp rely on this.
        return Game.Part("MSL.Curiosity").GetComponentsInChildren<HingeJoint>().FirstOrDefault(h => h.name == link);
    }

    // Runs an arm operation until the message it ends with; returns the task texts it showed.
    static List<string> Op(string name, string end)
    {
        // Clearing the posted messages first means the end check can only match messages from this
        // operation.
        ScreenMessages.Posted.Clear();
        Game.Input("event = MSL.Curiosity " + name);
        List<string> tasks = new List<string>();
        // The cap of 10000 steps of 0.02 s allows 200 s of game time; if the end message never
        // appears, the Assert.Contains below reports it.
        for (int i = 0; i < 10000 && !Game.Messages.Contains(end); i++)
        {
            Game.Seconds(0.02f);
            // Takes one reading per 0.02 s step, so a countdown such as "drilling, 4 s" is caught
            // as it passes.
            tasks.Add(Rig.armTask);
        }
        Assert.Contains(end, Game.Messages);
        return tasks;
    }

    [Fact]
    public void RtgOutputFallsByTheHalfLifeFromTheFirstFlightStart()
    {
        // Uses the full-size Mars body, with no rover and with only the RTG part.
        Game.Start(Game.Mars + @"scene = FLIGHT
VESSEL {
ship = RTG
PART { part = MSL.RTG_1 }
}
AT { time = 0
landed = true }");
        ModuleCuriosityRTG rtg = Game.Module<ModuleCuriosityRTG>("MSL.RTG");
        Game.Seconds(0.02f);
        Assert.Equal("100.0 W (100 %)", rtg.output);
        // By now 31.58 s have passed in all, and the output text has gone from 100 % to 50 %,
        // rounded to one decimal of watts and a whole percent.
        Game.Seconds(31.56f);
        Assert.Equal("50.0 W (50 %)", rtg.output);
        Assert.Contains("half-life", rtg.GetInfo());
    }

    [Fact]
    public void ArmExperimentIsRefusedUntilTheArmIsPlacedOnTheGround()
    {
        Flight();
        ModuleCuriosityExperiment mahli = Experiment("MSL_MAHLI");
        // The event, then the action group, and then the event again after EnableRig all ask for
        // MAHLI while the arm is not placed, which gives three refusals.
        Game.Input("event = MSL.Curiosity DeployExperiment\naction = MSL.Curiosity DeployAction\nevent = MSL.Curiosity EnableRig");
        Game.Seconds(1f);
        Game.Input("event = MSL.Curiosity DeployExperiment");
        Assert.Equal(3, ScreenMessages.Posted.Count(m => m.message == "MAHLI: place the arm on a target first"));
        Assert.Empty(mahli.GetData());
        // The sliders swing the turret down until the ground stops it.
        Game.Input("field = MSL.Curiosity shoulderEl 10\nfield = MSL.Curiosity elbow 160\nfield = MSL.Curiosity wrist 127.5");
        // Gives the arm five seconds to swing down and settle on the ground before MAHLI is asked
        // again.
        Game.Seconds(5f);
        Game.Input("event = MSL.Curiosity DeployExperiment");
        Assert.Single(mahli.GetData());
        Assert.Contains("Requires the arm placed on a target", mahli.GetInfo());
    }

    [Fact]
    public void MastAndSampleExperimentsWaitForTheRaisedMastAndASampleFromThisBiome()
    {
        // The mast starts lowered, and a sample is already recorded from Mars at the Pole biome.
        Flight("deployed = false\nsampleBody = Mars\nsampleBiome = Pole");
        ModuleCuriosityExperiment chemCam = Experiment("MSL_ChemCam"), sam = Experiment("MSL_SAM");
        // Latitude 50 lies outside the Pole biome's 80 to 90 range, so the stored sample no longer
        // counts for SAM.
        Game.Input("latitude = 50");
        chemCam.Events["DeployExperiment"].Invoke();
        sam.Events["DeployExperiment"].Invoke();
        // Messages are joined in the order they were posted, which is ChemCam first and then SAM.
        Assert.Equal("ChemCam: raise the mast first\nSAM: drill a sample in this biome first", Game.Messages);
        // Moves back into the biome and enables the rig; within the next 3 s the mast is up enough
        // for ChemCam.
        Game.Input("latitude = 90\nevent = MSL.Curiosity EnableRig");
        Game.Seconds(3f);
        chemCam.Events["DeployExperiment"].Invoke();
        sam.Events["DeployExperiment"].Invoke();
        Assert.Single(chemCam.GetData());
        Assert.Single(sam.GetData());
    }

    [Fact]
    public void WheelTakesTheVariantOfItsNodeAndMountsOnItsLinkWhereverItMoves()
    {
        Editor();
        // Attaches the wheel's top node to the rover's WheelL1 node.
        Game.Input("spawn = MSL.Curiosity.Wheel\nattach = MSL.Curiosity.Wheel top MSL.Curiosity WheelL1");
        Game.Seconds(0.1f);
        Part wheel = Game.Part("MSL.Curiosity.Wheel");
        Assert.Equal("Left", wheel.FindModuleImplementing<ModulePartVariants>().selectedVariant);
        Assert.Equal("Steer_FL", wheel.transform.parent.name);
        Assert.Equal(0.8f, wheel.transform.localScale.x, 5);
        Assert.True(wheel.FindModelTransform("Wheel_L1").gameObject.activeInHierarchy);
        // A mounted wheel's link reads an angle of 0.
        Assert.Equal(0f, Rig.JointAngle("Wheel_L1"));
        // Re-attaching at WheelR2 switches the variant to Right and moves the wheel under Bogie_R.
        Game.Input("attach = MSL.Curiosity.Wheel top MSL.Curiosity WheelR2");
        Game.Seconds(0.1f);
        Assert.Equal("Right", wheel.FindModuleImplementing<ModulePartVariants>().selectedVariant);
        Assert.Equal("Bogie_R", wheel.transform.parent.name);
        Assert.True(wheel.FindModelTransform("Wheel_R2").gameObject.activeInHierarchy);
        Assert.Null(wheel.FindModelTransform("Wheel_L1"));
        // float.Equals treats NaN as equal to NaN, so this checks that a link with no wheel on it
        // reads NaN.
        Assert.Equal(float.NaN, Rig.JointAngle("Wheel_L1"));
    }

    [Fact]
    public void EditorPoseChooserMovesTheLinksToCruiseTouchdownAndSurface()
    {
        Editor();
        Transform rocker = Game.Part("MSL.Curiosity").FindModelTransform("Rocker_L");
        // The cruise turn of 330 is −30° as eulerAngles reports it, since that property wraps
        // angles into 0 to 360.
        foreach (var pose in new[] { new { name = "cruise", y = 0.05f, turn = 330f }, new { name = "touchdown", y = -0.1f, turn = 10f }, new { name = "surface", y = -0.1f, turn = 0f } })
        {
            Game.Input("field = MSL.Curiosity editorPose " + pose.name);
            Assert.Equal(pose.y, rocker.localPosition.y, 5);
            Assert.Equal(pose.turn, rocker.localRotation.eulerAngles.z, 2);
        }
    }

    [Fact]
    public void DeployMobilityBlendsTheLinksFromCruiseToTouchdown()
    {
        // The rig starts stowed and not deployed, so its status reads cruise with physics off.
        Flight("stowed = true\ndeployed = false");
        Transform rocker = Game.Part("MSL.Curiosity").FindModelTransform("Rocker_L");
        Assert.Equal("cruise, stowed (physics off)", Rig.status);
        // The action changes the status at once, before any frame has run.
        Game.Input("action = MSL.Curiosity DeployMobilityAction");
        Assert.Equal("deploying mobility", Rig.status);
        Game.Seconds(3f);
        // The rocker goes from 0.05 to −0.1; at −0.025 it is halfway after 3 s, so the full blend
        // takes about 6 s and has finished by 6.1 s.
        Assert.Equal(-0.025f, rocker.localPosition.y, 4);
        Game.Seconds(3.1f);
        Assert.Equal(-0.1f, rocker.localPosition.y, 5);
        Assert.Equal("touchdown, stowed (physics off)", Rig.status);
    }

    [Fact]
    public void RigWithoutLinksOrRockerSaysWhatIsMissing()
    {
        // This part has no links or rocker, so its status names the transform it failed to find.
        Editor("MSL.Curiosity.Bare");
        Assert.Equal("missing transform Rocker_L", Game.Module<ModuleCuriosityRig>("MSL.Curiosity.Bare").status);
    }

    [Fact]
    public void RigDrivesTheWheelsAndAimsTheSteeringAtTheTurnCentre()
    {
        Flight("", true);
        // The host reports a forward (+x) speed of 0.04 m/s at full throttle.
        Game.Input("event = MSL.Curiosity EnableRig\nwheelThrottle = 1\nsrf_velocity = 0.04, 0, 0");
        Game.Seconds(0.5f);
        Assert.Equal(10, Game.Part("MSL.Curiosity").GetComponentsInChildren<HingeJoint>().Length);
        // 0.04 m/s divided by 0.25 gives 0.16 rad/s, which is about 9.17 °/s of motor target
        // speed.
        Assert.Equal(0.04f / 0.25f * Mathf.Rad2Deg, Joint("Wheel_L1").motor.targetVelocity, 3);
        Assert.True(Rig.Events["DisableRig"].guiActive);
        // Steer 0.5 puts the turn centre 4 m x 1.25 / 0.5 to the left: each wheel heads across its radius.
        Game.Input("wheelSteer = 0.5");
        Game.Seconds(0.1f);
        Transform rover = Game.Part("MSL.Curiosity").transform;
        foreach (string corner in new[] { "FL", "FR", "RL", "RR" })
        {
            Transform steer = Joint("Steer_" + corner).transform;
            // Measures each steering joint from the turn centre at z = 10 in the rover's frame,
            // which is 4 × 1.25 / 0.5.
            Vector3 radius = rover.InverseTransformPoint(steer.position) - new Vector3(0f, 0f, 10f);
            // A zero dot product, to 4 decimals, means the joint's right axis is square to that
            // radius.
            Assert.Equal(0f, Vector3.Dot(radius.normalized, rover.InverseTransformDirection(steer.right)), 4);
        }
        // With manual steering on, only RR takes a set angle; FL goes to 0 even though wheelSteer
        // is still 0.5.
        Game.Input("field = MSL.Curiosity manualSteering true\nfield = MSL.Curiosity steerRR -20");
        Game.Seconds(0.1f);
        Assert.Equal(-20f, Joint("Steer_RR").spring.targetPosition);
        Assert.Equal(0f, Joint("Steer_FL").spring.targetPosition);
        // Disabling the rig removes the wheel joints at once and leaves physics off for later
        // packing and reloads.
        Game.Input("event = MSL.Curiosity DisableRig");
        Assert.Null(Joint("Wheel_L1"));
        Assert.Equal("physics off, stays off after packing or reload", Rig.status);
    }

    [Fact]
    public void BrakesNoChargeRailsAndWarpStopTheDriveAndUnpackingResumesIt()
    {
        // The host moves the rover as the wheels are told: 0.04 m/s while driving, still once stopped.
        Flight("", true);
        // With the brakes on, the motor target is 0 and the joint limits are on.
        Game.Input("event = MSL.Curiosity EnableRig\nwheelThrottle = 1\nfield = MSL.Curiosity brakes true");
        Game.Seconds(0.5f);
        Assert.Equal(0f, Joint("Wheel_L1").motor.targetVelocity);
        Assert.True(Joint("Wheel_L1").useLimits);
        // With the brakes off and the host moving the rover, the wheel speed comes back to about
        // 9.17 °/s, above the 9 checked here.
        Game.Input("field = MSL.Curiosity brakes false\nsrf_velocity = 0.04, 0, 0");
        Game.Seconds(0.5f);
        Assert.True(Joint("Wheel_L1").motor.targetVelocity > 9f);
        // Empties the charge directly and stops the rover, which brings the motor target to 0.
        Game.Part("MSL.Curiosity").Resources.Get("ElectricCharge").amount = 0;
        Game.Input("srf_velocity = 0, 0, 0");
        Game.Seconds(0.5f);
        Assert.Equal(0f, Joint("Wheel_L1").motor.targetVelocity);
        // Packing removes the joints within the same input, without waiting for a frame.
        Game.Input("packed = true");
        Assert.Null(Joint("Wheel_L1"));
        Assert.Equal("paused, resumes on unpack", Rig.status);
        Game.Input("packed = false");
        // After unpacking, 0.6 s is enough for the rig to rebuild its joints.
        Game.Seconds(0.6f);
        Assert.NotNull(Joint("Wheel_L1"));
        // Turning on warp removes the joints at once, as packing does.
        Game.Input("warp = 2 LOW");
        Assert.Null(Joint("Wheel_L1"));
    }

    [Fact]
    public void ArmOperationsRunTheirStepsToTheirDoneMessages()
    {
        // With the rig not deployed, the arm starts stowed at −90° azimuth.
        Flight("deployed = false");
        Game.Input("event = MSL.Curiosity EnableRig");
        Assert.Equal(-90f, Rig.JointAngle("Arm_Azimuth"), 2);
        Op("ArmUnstow", "Unstow arm: done");
        Assert.Equal(0f, Rig.JointAngle("Arm_Azimuth"), 2);
        // Op returns every task text it sampled, so the survey's countdown can be checked.
        Assert.Contains("MAHLI survey, 3 s", Op("ArmMahli", "MAHLI imaging: done"));
        Assert.Single(Experiment("MSL_MAHLI").GetData());
        Op("ArmApxs", "APXS measurement: done");
        Assert.Single(Experiment("MSL_APXS").GetData());
        Assert.Contains("brushing, 1 s", Op("ArmDrt", "DRT brushing: done"));
        // Both 4 s and 1 s readings appear, which shows the drill counting down.
        List<string> drill = Op("DrillSample", "Drill sample: done");
        Assert.Contains("drilling, 4 s", drill);
        Assert.Contains("drilling, 1 s", drill);
        Assert.Contains("sample taken: Pole", Game.Messages);
        Assert.Equal("Pole", Rig.sampleInfo);
        Op("ArmStow", "Stow arm: done");
        // Checks to the whole degree, so the stowed arm only has to come back near −90°.
        Assert.Equal(-90f, Rig.JointAngle("Arm_Azimuth"), 0);
    }

    [Fact]
    public void ArmOperationsAbortAreRefusedWhileMovingAndFindNoGroundOrCharge()
    {
        Flight();
        // A surface speed of 0.1 makes the rig refuse arm work before anything moves.
        Game.Input("event = MSL.Curiosity EnableRig\nsrfSpeed = 0.1");
        Game.Seconds(0.1f);
        Game.Input("event = MSL.Curiosity ArmMahli");
        Assert.Equal("the rover must stand still to use the arm", Game.Messages);
        Assert.False(Rig.ArmBusy);
        Game.Input("srfSpeed = 0\nevent = MSL.Curiosity ArmMahli");
        Game.Seconds(2f);
        // Aborts partway through MAHLI, then records the elbow angle to check that it stays put.
        Game.Input("event = MSL.Curiosity ArmAbort");
        float elbow = Rig.JointAngle("Arm_Elbow");
        Game.Seconds(1f);
        Assert.Contains("arm task aborted", Game.Messages);
        Assert.InRange(elbow, 10f, 150f);
        // One second later the elbow reads the same, so the aborted arm holds where it stopped.
        Assert.Equal(elbow, Rig.JointAngle("Arm_Elbow"));
        // Lifted half a metre, the arm cannot reach the ground; with no charge the drill stops.
        Game.Input("altitude = 1.5");
        // At altitude 1.5 the arm cannot reach the ground, and the operation ends with "arm found
        // no ground".
        Op("ArmMahli", "arm found no ground");
        Game.Input("altitude = 1");
        // Restores the altitude but empties the charge, so drilling ends on the lost-charge
        // message.
        Game.Part("MSL.Curiosity").Resources.Get("ElectricCharge").amount = 0;
        Op("DrillSample", "drilling stopped: contact, stillness or charge lost");
    }
}
