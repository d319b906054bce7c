// Stand-in for the game's FloatCurve: an AnimationCurve filled from `key = time value [in out]` lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class FloatCurve
{
    // Times of the keys added without tangents; their tangents follow their neighbours.
    readonly HashSet<float> auto = new HashSet<float>();

    public AnimationCurve Curve { get; } = new AnimationCurve();

    public void Add(float time, float value)
    {
        if (Curve.AddKey(new Keyframe(time, value)) >= 0) auto.Add(time);
        Smooth();
    }

    public void Add(float time, float value, float inTangent, float outTangent)
    {
        if (Curve.AddKey(new Keyframe(time, value, inTangent, outTangent)) >= 0) auto.Remove(time);
    }

    public float Evaluate(float time) => Curve.Evaluate(time);

    public void Load(ConfigNode node)
    {
        Curve.keys = null;
        auto.Clear();
        foreach (string line in node.GetValues("key"))
        {
            string[] p = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
            float[] f = Array.ConvertAll(p, s => float.Parse(s, CultureInfo.InvariantCulture));
            if (f.Length >= 4) Add(f[0], f[1], f[2], f[3]);
            else if (f.Length >= 2) Add(f[0], f[1]);
        }
    }

    // Each automatic key gets the mean of the slopes to its neighbours (the one slope at an end),
    // zero at a local extremum, and at most three times the smaller slope, so monotone keys give a
    // monotone curve.
    void Smooth()
    {
        Keyframe[] k = Curve.keys;
        for (int i = 0; i < k.Length; i++)
        {
            if (!auto.Contains(k[i].time)) continue;
            float? l = i > 0 ? (k[i].value - k[i - 1].value) / (k[i].time - k[i - 1].time) : (float?)null;
            float? r = i < k.Length - 1 ? (k[i + 1].value - k[i].value) / (k[i + 1].time - k[i].time) : (float?)null;
            float t;
            if (l == null || r == null) t = l ?? r ?? 0f;
            else if (l.Value * r.Value <= 0f) t = 0f;
            else t = Math.Sign(l.Value) * Math.Min((Math.Abs(l.Value) + Math.Abs(r.Value)) / 2f,
                3f * Math.Min(Math.Abs(l.Value), Math.Abs(r.Value)));
            k[i].inTangent = k[i].outTangent = t;
        }
        Curve.keys = k;
    }
}
