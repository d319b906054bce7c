/*
 * Runs the descent mixer, the tangent generator and the entry range predictor as plain objects,
 * with no game started. Parallel test runs are turned off for the whole assembly, because Game
 * keeps its scenario, its output and the plug-in statics in shared static fields.
 */
using System;
using System.Linq;
using MSLAeroshell;
using MSLSkyCrane;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The rules that need no game around them.
public class Rules
{
    [Fact]
    public void MixerWeightsSumToOneStayPositiveAndFavourTheArmAlongTheDemand()
    {
        // Four arms point along +x, −x, +z and −z, and the demand given to Mix points along arm 0,
        // the +x arm.
        var mixer = new DescentMixer(4);
        mixer.SetArm(0, 1, 0, 0);
        mixer.SetArm(1, -1, 0, 0);
        mixer.SetArm(2, 0, 0, 1);
        mixer.SetArm(3, 0, 0, -1);
        mixer.Mix(1, 0, 0, 1, 1, 0.85);
        Assert.Equal(1f, mixer.Weights.Sum(), 4);
        Assert.All(mixer.Weights, w => Assert.True(w > 0f));
        Assert.Equal(0, Array.IndexOf(mixer.Weights, mixer.Weights.Max()));
        // A mixer with zero arms is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => new DescentMixer(0));
    }

    static float[] QuadTangents(float u1, float u2)
    {
        // A unit quad in the xy plane, facing +z, made of triangles 0-1-2 and 0-2-3; u runs from
        // u1 at x = 0 to u2 at x = 1.
        float[] v = { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 };
        float[] n = { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 };
        float[] uv = { u1, 0, u2, 0, u2, 1, u1, 1 };
        return MSLTangents.Generate(v, n, uv, new[] { 0, 1, 2, 0, 2, 3 });
    }

    [Fact]
    public void TangentsRunAlongUWithHandednessFromTheUvs()
    {
        float[] t = QuadTangents(0, 1);
        for (int i = 0; i < 4; i++)
        {
            // Each vertex gets four floats, the tangent's xyz and then its handedness w.
            Assert.Equal(1f, t[i * 4], 4);
            Assert.Equal(0f, t[i * 4 + 1], 4);
            Assert.Equal(1f, t[i * 4 + 3]);
        }
        // Reversing u makes the tangent point along −x and turns the handedness to −1.
        float[] mirrored = QuadTangents(1, 0);
        Assert.Equal(-1f, mirrored[0], 4);
        Assert.Equal(-1f, mirrored[3]);
    }

    [Fact]
    public void RangePredictorFliesShorterWithMoreBank()
    {
        var s = new EntryRangeState { Radius = 3389500, GravityParameter = 4.2828e13, AtmosphereDepth = 125000, Altitude = 125000,
            Speed = 5800, Gamma = -15.5 * Math.PI / 180, Mass = 3300, Ballast = 150, ReferenceArea = 15.904, Cd = 1.6, LiftDrag = 0.24, HeadingSpeed = 1100 };
        // Density falls exponentially from 0.02 at zero height, with a scale height of 11100 m.
        Func<double, double> density = h => 0.02 * Math.Exp(-h / 11100);
        Assert.True(EntryRangePredictor.Predict(s, 70, density) < EntryRangePredictor.Predict(s, 20, density));
    }
}
