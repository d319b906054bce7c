// Stand-in for the game: vessels, control input, celestial bodies, time and warp. The situation values are
// plain values that the host sets and the code reads; the body is a sphere with an exponential atmosphere
// from its config, placed under the active vessel at its latitude, longitude and altitude.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

[Flags]
public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64 }

public class ActionGroupList
{
    KSPActionGroup on;
    public bool this[KSPActionGroup group] { get { return (on & group) != 0; } }
    public void SetGroup(KSPActionGroup group, bool active) { on = active ? on | group : on & ~group; }
}

public class FlightCtrlState
{
    public float pitch, roll, yaw, mainThrottle, wheelThrottle, wheelSteer, X, Y, Z;
    public void CopyFrom(FlightCtrlState s)
    {
        pitch = s.pitch; roll = s.roll; yaw = s.yaw; mainThrottle = s.mainThrottle;
        wheelThrottle = s.wheelThrottle; wheelSteer = s.wheelSteer; X = s.X; Y = s.Y; Z = s.Z;
    }
}
public delegate void FlightInputCallback(FlightCtrlState st);

// The pilot's input, read by the active vessel each physics step.
public static class FlightInputHandler
{
    public static readonly FlightCtrlState state = new FlightCtrlState();
}

public class VesselModule : MonoBehaviour
{
    public Vessel vessel;
}

public class Vessel : MonoBehaviour
{
    public string vesselName;
    public Guid id = Guid.NewGuid();
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public double altitude, radarAltitude, srfSpeed, verticalSpeed, mach, atmDensity, speedOfSound, dynamicPressurekPa, geeForce, latitude, longitude;
    public Vector3d srf_velocity, perturbation;
    public bool packed, Landed, Splashed;
    public ActionGroupList ActionGroups = new ActionGroupList();
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public FlightInputCallback OnFlyByWire = delegate { };
    public List<VesselModule> vesselModules = new List<VesselModule>();
    Part referencePart;

    public bool LandedOrSplashed { get { return Landed || Splashed; } }
    public Transform ReferenceTransform { get { return (referencePart ?? rootPart).transform; } }
    public Part GetReferenceTransformPart() { return referencePart ?? rootPart; }
    public void SetReferenceTransform(Part p, bool fireEvent = true) { referencePart = p; }

    public double GetTotalMass() { return parts.Sum(p => p.mass + p.GetResourceMass()); }
    public double totalMass { get { return GetTotalMass(); } }
    public Vector3d CoMD
    {
        get
        {
            double m = 0; Vector3d sum = Vector3d.zero;
            foreach (Part p in parts)
            {
                double pm = Math.Max(1e-6, p.mass + p.GetResourceMass());
                sum += (Vector3d)p.transform.TransformPoint(p.CoMOffset) * pm;
                m += pm;
            }
            return m > 0 ? sum / m : Vector3d.zero;
        }
    }
    public Vector3 CoM { get { return CoMD; } }
    public Vector3 CurrentCoM { get { return CoMD; } }

    public T FindPartModuleImplementing<T>() where T : class { return parts.Select(p => p.FindModuleImplementing<T>()).FirstOrDefault(m => m != null); }
    public List<T> FindPartModulesImplementing<T>() where T : class { return parts.SelectMany(p => p.FindModulesImplementing<T>()).ToList(); }
    public void GetConnectedResourceTotals(int id, out double amount, out double maxAmount, bool pulling = true)
    {
        List<PartResource> r = parts.Select(p => p.Resources.Get(id)).Where(x => x != null).ToList();
        amount = r.Sum(x => x.amount);
        maxAmount = r.Sum(x => x.maxAmount);
    }

    // The game's part of each physics step: the body under the active vessel, the dynamic pressure, and the
    // pilot's input through fly-by-wire.
    void FixedUpdate()
    {
        dynamicPressurekPa = 0.5 * atmDensity * srfSpeed * srfSpeed / 1000.0;
        if (mach > 0) speedOfSound = srfSpeed / mach;
        if (this != FlightGlobals.ActiveVessel) { ctrlState = new FlightCtrlState(); OnFlyByWire(ctrlState); return; }
        if (mainBody != null) mainBody.position = CoMD - mainBody.Up(latitude, longitude) * (mainBody.Radius + altitude);
        ctrlState.CopyFrom(FlightInputHandler.state);
        OnFlyByWire(ctrlState);
    }

    // A vessel of these parts, with their bodies.
    public static Vessel Create(Part root, string name)
    {
        Vessel v = new GameObject(name).AddComponent<Vessel>();
        v.vesselName = name;
        v.rootPart = root;
        v.mainBody = FlightGlobals.currentMainBody;
        v.Adopt(root);
        FlightGlobals.VesselsLoaded.Add(v);
        return v;
    }
    void Adopt(Part root)
    {
        foreach (Part p in root.Subtree())
        {
            p.vessel = this;
            parts.Add(p);
            // Each part with physics has its body, held to its parent's as the game's part joints hold it.
            if (p.rb != null || !HighLogic.LoadedSceneIsFlight || p.physicalSignificance == Part.PhysicalSignificance.NONE) continue;
            p.rb = p.gameObject.AddComponent<Rigidbody>();
            p.rb.mass = Math.Max(0.001f, p.mass + (float)p.GetResourceMass());
            if (p.parent != null && p.parent.Rigidbody != null) p.gameObject.AddComponent<FixedJoint>().connectedBody = p.parent.Rigidbody;
        }
    }

    // The part and its subtree leave the vessel on a new one, which keeps the old one's situation.
    internal static void Split(Vessel old, Part root)
    {
        if (old == null) return;
        foreach (Part p in root.Subtree()) old.parts.Remove(p);
        Vessel v = new GameObject(root.partInfo.title).AddComponent<Vessel>();
        v.vesselName = root.partInfo.title;
        v.rootPart = root;
        v.mainBody = old.mainBody;
        v.altitude = old.altitude; v.radarAltitude = old.radarAltitude; v.srfSpeed = old.srfSpeed; v.verticalSpeed = old.verticalSpeed;
        v.mach = old.mach; v.atmDensity = old.atmDensity; v.latitude = old.latitude; v.longitude = old.longitude;
        v.srf_velocity = old.srf_velocity; v.Landed = old.Landed;
        v.Adopt(root);
        FlightGlobals.VesselsLoaded.Add(v);
        if (old.referencePart != null && old.referencePart.vessel != old) old.referencePart = null;
        GameEvents.onVesselWasModified.Fire(old);
        GameEvents.onVesselWasModified.Fire(v);
    }
}

public class CelestialBody : MonoBehaviour
{
    public double Radius = 600000, gravParameter = 3.5316e12, atmosphereDepth;
    public bool atmosphere;
    // Sea-level pressure (kPa), scale height (m), temperature (K) and molar mass (kg/mol) of the atmosphere.
    public double pressure, scaleHeight = 5000, temperature = 288, molarMass = 0.029;
    readonly List<KeyValuePair<string, double[]>> biomes = new List<KeyValuePair<string, double[]>>();

    public Vector3d position { get { return transform.position; } set { transform.position = value; } }

    // A body from its config: name, radius, gravParameter, atmosphereDepth, pressure, scaleHeight, temperature,
    // molarMass, and BIOME { name, latitude = min, max } bands. Its surface is a sphere on the terrain layer.
    public static CelestialBody Create(ConfigNode node)
    {
        GameObject g = new GameObject(node.GetValue("name"));
        CelestialBody b = g.AddComponent<CelestialBody>();
        CultureInfo c = CultureInfo.InvariantCulture;
        Func<string, double, double> num = (k, d) => node.HasValue(k) ? double.Parse(node.GetValue(k), c) : d;
        b.Radius = num("radius", b.Radius);
        b.gravParameter = num("gravParameter", b.gravParameter);
        b.atmosphereDepth = num("atmosphereDepth", 0);
        b.atmosphere = b.atmosphereDepth > 0;
        b.pressure = num("pressure", 0);
        b.scaleHeight = num("scaleHeight", b.scaleHeight);
        b.temperature = num("temperature", b.temperature);
        b.molarMass = num("molarMass", b.molarMass);
        foreach (ConfigNode n in node.GetNodes("BIOME"))
            b.biomes.Add(new KeyValuePair<string, double[]>(n.GetValue("name"), n.GetValue("latitude").Split(',').Select(s => double.Parse(s, c)).ToArray()));
        g.layer = 15;
        DontDestroyOnLoad(g);
        g.AddComponent<SphereCollider>().radius = (float)b.Radius;
        return b;
    }

    internal Vector3d Up(double lat, double lon)
    {
        double la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo));
    }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) { return position + Up(lat, lon) * (Radius + alt); }
    public double GetLatitude(Vector3d p) { Vector3d d = (p - position).normalized; return Math.Asin(Math.Max(-1, Math.Min(1, d.y))) * 180 / Math.PI; }
    public double GetLongitude(Vector3d p) { Vector3d d = p - position; return Math.Atan2(d.z, d.x) * 180 / Math.PI; }
    public double GetPressure(double alt) { return atmosphere && alt < atmosphereDepth ? pressure * Math.Exp(-alt / scaleHeight) : 0; }
    /// <summary>
    /// Always the sea-level config value here, at any altitude, unlike the game, whose temperature
    /// changes with altitude.
    /// </summary>
    public double GetTemperature(double alt) { return temperature; }
    public double GetDensity(double pressureKPa, double temperatureK) { return pressureKPa * 1000 * molarMass / (8.31446 * temperatureK); }
    internal string BiomeAt(double lat)
    {
        foreach (var b in biomes) if (lat >= b.Value[0] && lat <= b.Value[1]) return b.Key;
        return "Surface";
    }
}

public static class ScienceUtil
{
    /// <summary>
    /// Longitude is ignored here and the biome comes from latitude bands alone, unlike the game,
    /// whose biome maps depend on both.
    /// </summary>
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon) { return body.BiomeAt(lat); }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static Vector3d getGeeForceAtPosition(Vector3d pos)
    {
        CelestialBody b = currentMainBody;
        if (b == null) return Vector3d.zero;
        Vector3d d = pos - b.position;
        return -d.normalized * (b.gravParameter / d.sqrMagnitude);
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    static double offset;
    // Game time runs with the engine's fixed time; the host can set it.
    public static double GetUniversalTime() { return offset + Time.fixedTime; }
    public static void SetUniversalTime(double ut) { offset = ut - Time.fixedTime; }
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static float CurrentRate { get; private set; } = 1f;
    public static Modes WarpMode { get; private set; } = Modes.HIGH;
    public static float fixedDeltaTime { get { return Time.fixedDeltaTime; } }
    // The host's warp control.
    public static void Set(float rate, Modes mode)
    {
        CurrentRate = rate;
        WarpMode = mode;
        GameEvents.onTimeWarpRateChanged.Fire();
    }
}
