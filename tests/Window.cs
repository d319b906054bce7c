/*
 * Tests of the status window, run on an entry vessel of backshell, heat shield, parachute and sky
 * crane entering at 130 km and 5800 m/s. Nothing is drawn until the toolbar button is clicked, and
 * Shown joins every line GUI.Drawn holds so asserts can search them together. Descend moves the
 * flight on to a thin-air state at a chosen speed and Mach, and the tests read the step markers,
 * the mortar countdown and the saved scale.
 */
using System.IO;
using UnityEngine;
using Xunit;

// The status window in flight, on the entry vessel.
public class Window
{
    const string Entry = @"scene = FLIGHT
VESSEL {
ship = MSL
PART {
part = MSL.Backshell_1
link = MSL.HeatShield_2
link = MSL.AS.Parachute_3
link = MSL.SkyCrane_4
attN = top, MSL.HeatShield_2
attN = chute, MSL.AS.Parachute_3
attN = payload, MSL.SkyCrane_4
}
PART {
part = MSL.HeatShield_2
pos = 0, 0.35, 0
attN = bottom, MSL.Backshell_1
}
PART {
part = MSL.AS.Parachute_3
pos = 0, -1.3, 0
attN = top, MSL.Backshell_1
}
PART {
part = MSL.SkyCrane_4
pos = 0, -0.8, 0
attN = top, MSL.Backshell_1
}
}
AT {
time = 0
altitude = 130000
srfSpeed = 5800
verticalSpeed = -1500
srf_velocity = 0, -1500, 5600
}";

    /// <summary>
    /// Joining with newlines lets Contains and Matches search across all drawn lines.
    /// </summary>
    static string Shown { get { return string.Join("\n", GUI.Drawn); } }

    // A fresh flight with the window shown from its toolbar button.
    static void Open(float wait)
    {
        Game.Start(Game.Mars + Entry);
        Game.Seconds(0.1f);
        Game.Input("toolbar = click");
        Game.Seconds(wait);
    }

    static void Descend(double speed, double mach)
    {
        // Sets 10 km altitude, 9 km above ground, density 0.01 and 100 m/s descent, plus the given
        // speed and Mach.
        Game.Input("altitude = 10000\nradarAltitude = 9000\natmDensity = 0.01\nverticalSpeed = -100\nsrfSpeed = " + speed + "\nmach = " + mach);
    }

    [Fact]
    public void ToolbarShowsTheWindowWhoseStepsFollowTheSequenceAndWhoseControlsAct()
    {
        Game.Start(Game.Mars + Entry);
        Game.Seconds(1f);
        Assert.Empty(GUI.Drawn);
        Game.Input("toolbar = click");
        Game.Seconds(0.5f);
        Assert.Contains(">  Cruise  Next:  Entry", Shown);
        Game.Input("click = Enable guidance");
        Game.Seconds(0.3f);
        // The entry vessel has no balance-mass parts, so guidance is refused with this message.
        Assert.Contains("requires six entry balance masses", Shown);
        Descend(400, 1.9);
        Game.Seconds(1f);
        Game.Input("click = [+] EDL sequence");
        Game.Seconds(0.5f);
        // Markers read + for a passed step, > for the current one and - for one still ahead.
        Assert.Contains("+  Entry", Shown);
        Assert.Contains(">  Parachute  EI+0:00", Shown);
        Assert.Contains("-  Heat shield separation", Shown);
        Game.Input("toolbar = click");
        Game.Seconds(0.1f);
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void CountdownToTheMortarFollowsTheFallingSpeedAndMach()
    {
        Open(1f);
        Game.Input("click = [+] EDL sequence");
        for (int i = 0; i < 12; i++)
        {
            // Over 12 steps 0.25 s apart, speed falls from 700 to 590 and Mach from 2.6 to 2.05.
            Descend(700 - 10 * i, 2.6 - 0.05 * i);
            Game.Seconds(0.25f);
        }
        Assert.Matches(@"-  Parachute  T-\d s", Shown);
        Assert.Contains("waiting for mortar", Shown);
    }

    [Fact]
    public void ScaleStepsAreClampedSavedAndReadBackOnTheNextRun()
    {
        string file = Path.Combine(Game.Folder, "GameData/MarsScienceLab/PluginData/MSLStatusWindow.cfg");
        // Deleting the saved settings makes the run start from the default scale.
        if (File.Exists(file)) File.Delete(file);
        Open(0.5f);
        Game.Input("click = [+] Settings");
        for (int i = 0; i < 6; i++)
        {
            Game.Seconds(0.1f);
            // Clicks minus five times, then plus once, with 0.1 s between clicks.
            Game.Input("click = " + (i < 5 ? "-" : "+"));
        }
        Game.Seconds(0.1f);
        Assert.Equal("0.70", ConfigNode.Load(file).GetValue("scale"));
        // A fresh start reads the saved file, so the settings header shows 70 %.
        Open(0.5f);
        Assert.Contains("Settings   70 %", Shown);
    }
}
