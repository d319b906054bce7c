/*
 * Tests the aeroshell modules on the entry stack that Entry.Fly builds from its Air, Space or
 * supersonic state strings, then drives them with Game.Input and Game.Seconds. Each test reads
 * module status, drag and torque fields, and the rigidbody velocities that those forces produce.
 * Thrust works out the cruise jets' net force and torque about the centre of mass from each
 * module's thruster transforms and thrust values.
 */
using System;
using System.Linq;
using MSLAeroshell;
using UnityEngine;
using Xunit;

// The shell, its drag, the thrusters and the separation springs, on the entry stack.
public class Shell
{
    [Fact]
    public void ClosedShellShieldsThePayloadInsideItsCylinderAndTakesItsMeshesOffTheFxLayer()
    {
        Entry.Fly(Entry.Air);
        var shell = Game.Module<ModuleMSLAeroshellShield>("MSL.Backshell");
        Part stage = Game.Part("MSL.SkyCrane"), inside = Game.Part("MSL.SC.RCS"), outside = Game.Part("MSL.SC.RCS#1");
        // Moves one RCS part out to x = −2.2, outside the shell's cylinder, so only the other
        // payload parts count as shielded.
        outside.transform.position = new Vector3(-2.2f, -0.6f, 0f);
        Game.Seconds(0.04f);
        Assert.Equal("closed, 2 payload parts shielded", shell.status);
        Assert.True(stage.ShieldedFromAirstream && inside.ShieldedFromAirstream);
        Assert.False(outside.ShieldedFromAirstream || Game.Part("MSL.CruiseStage").ShieldedFromAirstream);
        GameObject mesh = stage.FindModelTransform("SC_Body").gameObject;
        Assert.Equal(shell.noFlameLayer, mesh.layer);
        Assert.Contains("flame proxy: 10062 triangles stand in for the closed shell", Game.Log);
        // Decoupling the heat shield opens the shell, which drops the shielding and returns the
        // meshes to layer 0.
        Game.Input("event = MSL.HeatShield Decouple");
        Game.Seconds(0.04f);
        Assert.Equal("open", shell.status);
        Assert.False(stage.ShieldedFromAirstream || inside.ShieldedFromAirstream);
        Assert.Equal(0, mesh.layer);
    }

    /// <summary>
    /// One value per line: thin air at Mach 2.09 with the airflow along +z.
    /// </summary>
    const string Supersonic = "altitude = 12000\natmDensity = 0.01\nmach = 2.09\nsrfSpeed = 1000\nverticalSpeed = -300\nsrf_velocity = 0, 0, 1000\n";

    [Fact]
    public void JettisonedShieldGetsCdMachDragAgainstItsAirspeed()
    {
        Entry.Fly(Supersonic);
        var aero = Game.Module<ModuleMSLShieldAero>("MSL.HeatShield");
        Game.Seconds(0.1f);
        Assert.Equal("standby", aero.status);
        Assert.Equal(0f, aero.dragKN);
        Game.Input("event = MSL.HeatShield Decouple");
        Game.Seconds(0.1f);
        Assert.Equal("active", aero.status);
        // q = 0.5 * 0.01 * 1000^2 = 5000 Pa, Cd(Mach 2.09) = 1.368 on 15.904 m2.
        Assert.Equal(5000 * 1.368 * 15.904 / 1000, aero.dragKN, 2);
        Rigidbody body = Game.Part("MSL.HeatShield").Rigidbody;
        // Drag in kN divided by mass, over 0.1 s, gives the velocity lost along −z, the direction
        // opposite the airflow.
        Assert.Equal(-aero.dragKN / body.mass * 0.1f, body.velocity.z, 1);
        Assert.Contains("Reference area: 15.90 m²", aero.GetInfo());
    }

    [Fact]
    public void ShieldDragStaysOffWithoutFarWhenOnlyWithFar()
    {
        // With onlyWithFAR on and FAR absent, the module turns itself off and applies no drag.
        Entry.Fly(Supersonic + "field = MSL.HeatShield onlyWithFAR true");
        var aero = Game.Module<ModuleMSLShieldAero>("MSL.HeatShield");
        Game.Input("event = MSL.HeatShield Decouple");
        Game.Seconds(0.1f);
        Assert.Equal("inactive, no FAR", aero.status);
        Assert.False(aero.enabled);
        Assert.Equal(0f, Game.Part("MSL.HeatShield").Rigidbody.velocity.z);
    }

    // The cruise thrusters' push and its torque about the vessel's centre of mass.
    static void Thrust(out Vector3 force, out Vector3 torque, out float[] ports)
    {
        force = torque = Vector3.zero;
        var all = Entry.Ship.FindPartModulesImplementing<ModuleMSLCruiseRCS>();
        Vector3 com = Entry.Ship.CoM;
        foreach (ModuleMSLCruiseRCS m in all)
            for (int i = 0; i < m.thrusterTransforms.Count; i++)
            {
                // Each jet pushes along its transform's −up, and its torque is r × f about the
                // centre of mass.
                Vector3 f = -m.thrusterTransforms[i].up * m.thrustForces[i];
                force += f;
                torque += Vector3.Cross(m.thrusterTransforms[i].position - com, f);
            }
        // Flattens the thrust values in module order and then thruster order, which is the order
        // the stock assertion lists them in.
        ports = all.SelectMany(m => m.thrustForces).ToArray();
    }

    [Fact]
    public void CruiseThrustersShareOneBalancedAllocationOrFallBackToStock()
    {
        Entry.Fly(Entry.Space + "actionGroup = RCS true\nyaw = 1");
        Game.Seconds(0.1f);
        Vector3 force, torque;
        float[] ports;
        Thrust(out force, out torque, out ports);
        // A pure couple about -z: the up and down jets of the two clusters, the side jets left off.
        Assert.True(Vector3.Dot(torque.normalized, Vector3.back) > 0.999f);
        Assert.True(force.magnitude < 1e-4f);
        // Under the balanced allocation, no jet reaches the full 0.0044 that stock firing gives.
        Assert.True(ports.Max() < 0.0044f);
        // Turning off balanced on both clusters switches them to stock firing.
        Game.Input("field = MSL.CS.REACluster balanced false\nfield = MSL.CS.REACluster#1 balanced false");
        Game.Seconds(0.04f);
        Thrust(out force, out torque, out ports);
        // Stock: every jet whose torque serves the command fires in full, the side jet's push too.
        Assert.Equal(new[] { 0.0044f, 0f, 0f, 0f, 0.0044f, 0.0044f }, ports);
        // The net push equals one jet's 0.0044, which is left over from the side jet.
        Assert.Equal(0.0044f, force.magnitude, 5);
    }

    [Fact]
    public void DescentStageJetsInTheAirAddTorqueByMachAndDynamicPressure()
    {
        Entry.Fly(Entry.Air);
        var rcs = Game.Module<ModuleMSLRcsInterference>("MSL.Backshell");
        Assert.Contains("descent stage RCS jets", rcs.GetInfo());
        Game.Input("event = MSL.HeatShield Decouple");
        Game.Seconds(0.1f);
        // Before any RCS command, the interference module reports its jets off.
        Assert.Equal("jets off", rcs.status);
        Game.Input("actionGroup = RCS true\nyaw = 1");
        Game.Seconds(0.1f);
        // Gain 0.05 below Mach 3, times q / (q + 0.5) with q = 0.5 * 0.01 * 400^2 / 1000 = 0.8 kPa.
        Assert.Equal(0.05f * 0.8f / 1.3f, rcs.ratio, 4);
        Assert.True(rcs.torqueKNm > 0f);
        Assert.Equal("active, Mach 1.9", rcs.status);
        Assert.NotEqual(Vector3.zero, Game.Part("MSL.Backshell").Rigidbody.angularVelocity);
        // With no surface speed, the module reports no flow and its torque falls to 0.
        Game.Input("srfSpeed = 0");
        Game.Seconds(0.04f);
        Assert.Equal("no flow", rcs.status);
        Assert.Equal(0f, rcs.torqueKNm);
    }

    [Fact]
    public void SpringsPushTheSeparatedHalvesApartByTheEjectionForcePercent()
    {
        Entry.Fly(Entry.Space + "field = MSL.CruiseStage ejectionForcePercent 50");
        Rigidbody stage = Game.Part("MSL.CruiseStage").Rigidbody, shell = Game.Part("MSL.Backshell").Rigidbody;
        Game.Seconds(0.1f);
        Game.Input("event = MSL.CruiseStage Decouple");
        Game.Seconds(0.02f);
        // Three springs at zero gap, 0.5 kN each at 50 %, for one step, on each half as a whole.
        float shellMass = (float)Game.Part("MSL.Backshell").vessel.totalMass, stageMass = (float)Game.Part("MSL.CruiseStage").vessel.totalMass;
        // An impulse of 0.75 × 0.02 over each half's vessel mass gives equal and opposite
        // velocities along y.
        Assert.Equal(0.75f * 0.02f / shellMass, shell.velocity.y, 5);
        Assert.Equal(-0.75f * 0.02f / stageMass, stage.velocity.y, 5);
        Game.Seconds(1f);
        Assert.True(Game.Module<ModuleMSLPushoffSprings>("MSL.CruiseStage").released);
        Vector3 momentum = shell.velocity * shellMass + stage.velocity * stageMass;
        // Total momentum stays near zero while the shell moves off upward.
        Assert.True(momentum.magnitude < 1e-4f && shell.velocity.y > 0.02f);
        Vector3 v = shell.velocity;
        Game.Seconds(1f);
        // Once the springs are released, the shell's velocity stays the same for the next second.
        Assert.True((v - shell.velocity).magnitude < 1e-4f);
    }
}
