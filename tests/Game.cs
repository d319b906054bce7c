using System;
using System.IO;
using System.Linq;
using UnityEngine;

// A fresh game started as the example starts it, on the game folder in Data/, with a scenario given as the
// body of its SCENARIO node; then frames and inputs as the example applies them.
public static class Game
{
    public static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Data");
    public static StringWriter Output;

    // Values end at the end of a line, so scenarios are written a value a line.
    public const string Mars = @"
BODY {
name = Mars
radius = 3389500
gravParameter = 4.2828e13
atmosphereDepth = 125000
pressure = 0.61
scaleHeight = 11100
temperature = 210
molarMass = 0.04334
}
";

    public static void Start(string scenario)
    {
        StandIn.Reset();
        Relaunch();
        Output = new StringWriter();
        Host.Start(Folder, ConfigNode.Parse("SCENARIO {" + scenario + "}").GetNode("SCENARIO"), Output);
    }

    // The plug-in's own static state as a new launch of the game has it.
    static System.Collections.Generic.List<System.Tuple<System.Reflection.FieldInfo, object>> launch;
    static void Relaunch()
    {
        if (launch == null)
            launch = new[] { "MSLCuriosity", "MSLSkyCrane", "MSLAeroshell" }.SelectMany(a => System.Reflection.Assembly.Load(a).GetTypes())
                .Where(t => !t.ContainsGenericParameters).SelectMany(t => t.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsLiteral).Select(f => Tuple.Create(f, f.GetValue(null))).ToList();
        foreach (var f in launch) f.Item1.SetValue(null, f.Item2);
    }

    public static void Input(string at) { Host.Apply(ConfigNode.Parse("AT {" + at + "}").GetNode("AT")); }

    public static void Seconds(float seconds)
    {
        for (float t = 0f; t < seconds - 1e-4f; t += Time.fixedDeltaTime) EngineLoop.Frame();
    }

    public static Part Part(string name) { return Host.FindPart(name); }
    public static T Module<T>(string part) where T : class { return Part(part).FindModuleImplementing<T>(); }
    public static string Log { get { return string.Join("\n", UnityEngine.Debug.Logged); } }
    public static string Messages { get { return string.Join("\n", ScreenMessages.Posted.Select(m => m.message)); } }
}
