// Stand-in for the game's double-precision vector math type (Vector3d): a plain working implementation.
using System;
using System.Globalization;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero => new Vector3d(0, 0, 0);
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d normalized { get { double m = magnitude; return m > 1e-12 ? this / m : zero; } }
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static double Distance(Vector3d a, Vector3d b) => (a - b).magnitude;
    // v less its part along normal.
    public static Vector3d Exclude(Vector3d normal, Vector3d v)
    {
        double s = normal.sqrMagnitude;
        return s < 1e-30 ? v : v - normal * (Dot(v, normal) / s);
    }
    // Unsigned angle in degrees, 0..180.
    public static double Angle(Vector3d a, Vector3d b)
    {
        double d = Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
        return d < 1e-30 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, Dot(a, b) / d))) * 180.0 / Math.PI;
    }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    // Mixed with Vector3: without these, the two-way conversions make a - b ambiguous.
    public static Vector3d operator +(Vector3d a, Vector3 b) => a + (Vector3d)b;
    public static Vector3d operator +(Vector3 a, Vector3d b) => (Vector3d)a + b;
    public static Vector3d operator -(Vector3d a, Vector3 b) => a - (Vector3d)b;
    public static Vector3d operator -(Vector3 a, Vector3d b) => (Vector3d)a - b;
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.x * f, a.y * f, a.z * f);
    public static Vector3d operator *(double f, Vector3d a) => a * f;
    public static Vector3d operator /(Vector3d a, double f) => new Vector3d(a.x / f, a.y / f, a.z / f);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public override string ToString() => ToString("F2");
    public string ToString(string f) =>
        "(" + x.ToString(f, CultureInfo.InvariantCulture) + ", " + y.ToString(f, CultureInfo.InvariantCulture) + ", " + z.ToString(f, CultureInfo.InvariantCulture) + ")";
}
