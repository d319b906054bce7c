// Stand-in for the game's stock part modules that the plug-in uses or extends, doing their work plainly:
// engines burn propellant into thrust at their nozzles, thrusters push by the rotation and translation input,
// decouplers split the vessel, generators fill their resource, experiments take their data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Part modules that act each physics step in simplified form: engines turn propellant into thrust
/// at their nozzles, thrusters push by the pilot's input, decouplers split the vessel, generators
/// add resources, and experiments record one result.
/// </summary>
public class Propellant
{
    public string name;
    public float ratio = 1f;
    public int id { get { return PartResourceLibrary.Hash(name); } }
}

public class ModuleEngines : PartModule
{
    [KSPField] public string engineID = "", thrustVectorTransformName = "thrustTransform";
    [KSPField] public float maxThrust, minThrust, isp = 300f;
    [KSPField(isPersistant = true)] public bool EngineIgnited;
    public bool independentThrottle, flameout;
    public float independentThrottlePercentage, finalThrust;
    public List<Transform> thrustTransforms = new List<Transform>();
    public List<float> thrustTransformMultipliers = new List<float>();
    public List<Propellant> propellants = new List<Propellant>();

    public override void OnLoad(ConfigNode node)
    {
        propellants = node.GetNodes("PROPELLANT").Select(p => new Propellant { name = p.GetValue("name"), ratio = float.Parse(p.GetValue("ratio") ?? "1", CultureInfo.InvariantCulture) }).ToList();
    }
    // The nozzles are there from the part's creation, before any module starts.
    void Awake()
    {
        thrustTransforms = part.FindModelTransforms(thrustVectorTransformName).ToList();
        thrustTransformMultipliers = thrustTransforms.Select(t => 1f / thrustTransforms.Count).ToList();
    }
    [KSPEvent(guiActive = true, guiName = "Activate Engine")]
    public void Activate() { EngineIgnited = true; flameout = false; }
    [KSPEvent(guiActive = true, guiName = "Shutdown Engine")]
    public void Shutdown() { EngineIgnited = false; finalThrust = 0f; }

    // Thrust between the minimum and maximum by the throttle, fed by the propellants, pushed at the nozzles.
    public void FixedUpdate()
    {
        finalThrust = 0f;
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || !EngineIgnited) return;
        float throttle = independentThrottle ? independentThrottlePercentage / 100f : vessel.ctrlState.mainThrottle;
        float thrust = Mathf.Lerp(minThrust, maxThrust, Mathf.Clamp01(throttle));
        if (thrust <= 0f) return;
        // Isp is the fixed isp field whatever the air pressure, where the game's engines read it
        // from their atmosphere curve.
        double flow = thrust / (isp * 9.80665) * TimeWarp.fixedDeltaTime;
        float sum = propellants.Sum(p => p.ratio);
        foreach (Propellant p in propellants)
        {
            double density = PartResourceLibrary.Density(p.name), want = density > 0 ? flow * p.ratio / sum / density : flow * p.ratio / sum;
            if (part.RequestResource(p.name, want) < want * 0.99) { flameout = true; return; }
        }
        flameout = false;
        finalThrust = thrust;
        for (int i = 0; i < thrustTransforms.Count; i++)
        {
            float share = i < thrustTransformMultipliers.Count ? thrustTransformMultipliers[i] : 1f / thrustTransforms.Count;
            part.AddForceAtPosition(-thrustTransforms[i].forward * thrust * share, thrustTransforms[i].position);
        }
    }
}

public class ModuleRCS : PartModule
{
    [KSPField] public string thrusterTransformName = "RCSthruster";
    [KSPField] public float thrusterPower = 1f, thrustPercentage = 100f, precisionFactor = 0.1f;
    [KSPField] public bool useZaxis, useLever, shieldedCanThrust, isJustForShow;
    [KSPField(isPersistant = true, guiActive = true, guiName = "RCS")] public bool rcsEnabled = true;
    [KSPField] public FloatCurve atmosphereCurve = new FloatCurve();
    public const float G = 9.80665f;
    public float realISP, ispMult = 1f;
    public bool flameout, rcs_active;
    public List<Transform> thrusterTransforms = new List<Transform>();
    public float[] thrustForces = new float[0];
    protected int tC;
    Vector3 inputRot, inputLin;
    bool usePrecision, isOperating;
    float exhaustVel, totalThrustForce;

    public override void OnStart(StartState state)
    {
        thrusterTransforms = part.FindModelTransforms(thrusterTransformName).ToList();
        thrustForces = new float[thrusterTransforms.Count];
    }
    public bool IsAdjusterBreakingRCS() { return false; }
    /// <summary>
    /// These effect methods do nothing here, where the game's thruster module uses them to play and
    /// stop its effects.
    /// </summary>
    public void DeactivateFX() { }
    public void DeactivatePowerFX() { }
    public void UpdatePowerFX(bool running, int transformIndex, float power) { }
    void UpdatePropellantStatus() { }
    // The force asked of a port, delivered in full.
    public float CalculateThrust(float totalForce, ref bool success)
    {
        // Gives back the asked force in full and draws no propellant, where the game's ModuleRCS
        // draws propellant here and reports failure when it runs short.
        success = true;
        return totalForce;
    }

    // The pilot's rotation and translation, in world axes through the vessel's reference transform.
    void Update()
    {
        if (vessel == null) return;
        FlightCtrlState c = vessel.ctrlState;
        Quaternion q = vessel.ReferenceTransform.rotation;
        inputRot = q * new Vector3(c.pitch, c.roll, c.yaw);
        inputLin = q * new Vector3(c.X, c.Z, c.Y);
    }

    // Each port fires by how far its push serves the wanted torque and force.
    public void FixedUpdate()
    {
        isOperating = false;
        totalThrustForce = 0f;
        if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
        if (thrustForces.Length != thrusterTransforms.Count) thrustForces = new float[thrusterTransforms.Count];
        for (int i = 0; i < thrustForces.Length; i++) thrustForces[i] = 0f;
        realISP = atmosphereCurve.Evaluate((float)part.staticPressureAtm);
        exhaustVel = realISP * G * ispMult;
        rcs_active = vessel.ActionGroups[KSPActionGroup.RCS];
        if (!moduleIsEnabled || !rcsEnabled || !rcs_active || (part.ShieldedFromAirstream && !shieldedCanThrust)) return;
        Vector3 com = vessel.CoM;
        bool success = false;
        for (int i = 0; i < thrusterTransforms.Count; i++)
        {
            Transform t = thrusterTransforms[i];
            Vector3 push = -(useZaxis ? t.forward : t.up);
            Vector3 torque = Vector3.Cross(t.position - com, push);
            float thrust = CalculateThrust(Mathf.Clamp01(Vector3.Dot(torque.normalized, -inputRot) + Vector3.Dot(push, -inputLin)) * thrusterPower * thrustPercentage * 0.01f, ref success);
            thrustForces[i] = thrust;
            if (thrust <= 0f) continue;
            part.AddForceAtPosition(push * thrust, t.position);
            totalThrustForce += thrust;
            isOperating = true;
        }
    }
}

public class ModuleRCSFX : ModuleRCS { }

public class ModuleDecouplerBase : PartModule
{
    [KSPField] public string explosiveNodeID = "";
    [KSPField] public float ejectionForce = 10f;
    [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Force Percent"), UI_FloatRange(minValue = 0f, maxValue = 100f, stepIncrement = 1f)]
    public float ejectionForcePercent = 100f;
    [KSPField(isPersistant = true)] public bool isDecoupled;
    protected AttachNode explosiveNode;

    AttachNode Node() { return explosiveNodeID == "srf" ? part.srfAttachNode : part.FindAttachNode(explosiveNodeID); }
    public override void OnStart(StartState state) { explosiveNode = Node(); }

    // The part on the explosive node comes off (or this part, when that is its parent); both sides get the
    // ejection force, equal and opposite, for one physics step.
    [KSPEvent(guiActive = true, guiName = "Decouple")]
    public void Decouple()
    {
        if (isDecoupled) return;
        AttachNode node = explosiveNode ?? Node();
        Part other = node != null && node.attachedPart != null ? node.attachedPart : part.parent;
        isDecoupled = true;
        Events["Decouple"].guiActive = false;
        if (other == null) return;
        (other == part.parent ? part : other).decouple();
        Vector3 away = node != null ? part.transform.TransformDirection(node.orientation).normalized : (other.transform.position - part.transform.position).normalized;
        float force = ejectionForce * ejectionForcePercent / 100f;
        if (other.rb != null) other.rb.AddForce(away * force);
        if (part.rb != null) part.rb.AddForce(-away * force);
    }
}
public class ModuleDecouple : ModuleDecouplerBase { }
public class ModuleAnchoredDecoupler : ModuleDecouplerBase { }

public class ModuleResource
{
    public string name;
    public double rate;
}
public class ModuleResourceHandler
{
    public List<ModuleResource> outputResources = new List<ModuleResource>();
}

// Fills its OUTPUT_RESOURCE resources at their rates.
public class ModuleGenerator : PartModule
{
    ModuleResourceHandler handler;
    public ModuleResourceHandler resHandler
    {
        get
        {
            if (handler != null) return handler;
            handler = new ModuleResourceHandler();
            ConfigNode config = part.partInfo.partConfig.GetNodes("MODULE").FirstOrDefault(n => n.GetValue("name") == "ModuleGenerator");
            if (config != null)
                foreach (ConfigNode r in config.GetNodes("OUTPUT_RESOURCE"))
                    handler.outputResources.Add(new ModuleResource { name = r.GetValue("name"), rate = double.Parse(r.GetValue("rate"), CultureInfo.InvariantCulture) });
            return handler;
        }
    }
    public void FixedUpdate()
    {
        // Produces every output each step, with no input resources and no on or off state, where
        // the game's generator can be switched off and consumes its INPUT_RESOURCE entries.
        if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
        foreach (ModuleResource r in resHandler.outputResources) part.RequestResource(r.name, -r.rate * TimeWarp.fixedDeltaTime);
    }
}

public class ScienceExperiment
{
    public string id, experimentTitle;
}
public class ScienceData
{
    public string title;
}

// Deploying takes the experiment's data where the vessel is, once.
public class ModuleScienceExperiment : PartModule
{
    [KSPField] public string experimentID = "";
    public ScienceExperiment experiment;
    readonly List<ScienceData> data = new List<ScienceData>();

    public override void OnStart(StartState state)
    {
        ConfigNode def = GameDatabase.Instance.GetConfigNodes("EXPERIMENT_DEFINITION").FirstOrDefault(n => n.GetValue("id") == experimentID);
        if (def != null) experiment = new ScienceExperiment { id = experimentID, experimentTitle = def.GetValue("title") };
    }
    [KSPEvent(guiActive = true, guiName = "Deploy")]
    public void DeployExperiment()
    {
        if (!HighLogic.LoadedSceneIsFlight || vessel == null || data.Count > 0) return;
        string biome = ScienceUtil.GetExperimentBiome(vessel.mainBody, vessel.latitude, vessel.longitude);
        string title = (experiment != null ? experiment.experimentTitle : experimentID) + " from " + vessel.mainBody.name + " " + biome;
        // Keeps only a title and shows it on screen, where the game's experiment makes data with
        // an amount and subject and opens its results dialog.
        data.Add(new ScienceData { title = title });
        ScreenMessages.PostScreenMessage(title, 5f);
    }
    [KSPAction("Deploy")]
    public void DeployAction(KSPActionParam param) { DeployExperiment(); }
    public ScienceData[] GetData() { return data.ToArray(); }
    public override string GetInfo() { return experiment != null ? experiment.experimentTitle : experimentID; }
}
