using MSLCuriosity;
using Xunit;

// J01-J06: the rover's modules in flight and in the editor.
public class Rover
{
    [Fact]
    public void RtgOutputFallsByTheHalfLifeFromTheFirstFlightStart()
    {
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
        Game.Seconds(31.56f);
        Assert.Equal("50.0 W (50 %)", rtg.output);
        Assert.Contains("half-life", rtg.GetInfo());
    }
}
