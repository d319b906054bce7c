// Stand-in for the game: parts, their modules, attach nodes and resources. Plain, but a part is made from its
// config as the game makes it, decoupling puts the child subtree on a new vessel at once, and resources flow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Parts, modules, attach nodes and resources in simplified form: a part is copied from its prefab,
/// decoupling moves the subtree onto a new vessel, and resource requests move amounts among the
/// vessel's parts.
/// </summary>
public interface IAirstreamShield
{
    bool ClosedAndLocked();
    Vessel GetVessel();
    Part GetPart();
}
public interface ITorqueProvider { void GetPotentialTorque(out Vector3 pos, out Vector3 neg); }
public enum ModifierStagingSituation { DEFAULT, UNSTAGED, CURRENT }
public enum ModifierChangeWhen { FIXED, STAGED, CONSTANTLY }
public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}
public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public string moduleName;
    public bool moduleIsEnabled = true;
    BaseFieldList fields;
    BaseEventList events;
    BaseActionList actions;
    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }
    public BaseEventList Events { get { return events ?? (events = new BaseEventList(this)); } }
    public BaseActionList Actions { get { return actions ?? (actions = new BaseActionList(this)); } }
    public Part part { get { return GetComponent<Part>(); } }
    public Vessel vessel { get { Part p = part; return p != null ? p.vessel : null; } }

    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual string GetInfo() { return ""; }
    public virtual string GetModuleDisplayName() { return moduleName; }

    // The fields named in the node take its values, then OnLoad sees the node.
    public void Load(ConfigNode node)
    {
        moduleName = GetType().Name;
        foreach (BaseField f in Fields)
        {
            if (node.HasValue(f.name)) f.Read(node.GetValue(f.name), this);
            else if (node.HasNode(f.name) && f.GetValue(this) is FloatCurve) ((FloatCurve)f.GetValue(this)).Load(node.GetNode(f.name));
        }
        OnLoad(node);
    }

    // A copy made from the prefab takes the prefab's public fields, as the engine copies serialized fields.
    protected override UnityEngine.Object Copy(Dictionary<UnityEngine.Object, UnityEngine.Object> map)
    {
        PartModule m = (PartModule)Activator.CreateInstance(GetType());
        // Only public fields are copied, and a list or array is shared with the prefab rather than
        // duplicated, where Unity also copies fields marked SerializeField and gives the copy its
        // own lists.
        foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            if (!f.IsInitOnly && !f.IsNotSerialized) f.SetValue(m, f.GetValue(this));
        return m;
    }
}

public class AttachNode
{
    public string id;
    public Vector3 position, orientation;
    public int size = 1;
    public Part owner, attachedPart;
    public uint attachedPartId;
    public GameObject icon;
    public AttachNode Clone(Part owner) { AttachNode n = (AttachNode)MemberwiseClone(); n.owner = owner; n.attachedPart = null; n.attachedPartId = 0; n.icon = null; return n; }
}

public class PartModuleList : List<PartModule> { }

public class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
    public Part part;
    public int id { get { return PartResourceLibrary.Hash(resourceName); } }
}

public class PartResourceList : List<PartResource>
{
    public PartResource Get(int id) { return this.FirstOrDefault(r => r.id == id); }
    public PartResource Get(string name) { return this.FirstOrDefault(r => r.resourceName == name); }
}

public class PartResourceLibrary
{
    public static readonly Dictionary<string, double> densities = new Dictionary<string, double>();
    public static int ElectricityHashcode { get { return Hash("ElectricCharge"); } }
    // A fixed string hash, so an id is the same in every run.
    public static int Hash(string name) { int h = 17; foreach (char ch in name ?? "") h = h * 31 + ch; return h; }
    public static double Density(string name) { double d; return densities.TryGetValue(name, out d) ? d : 0d; }
}

public class AvailablePart
{
    public class ModuleInfo { public string moduleName, moduleDisplayName, info; }
    public string name, title;
    public float cost;
    public ConfigNode partConfig;
    public Part partPrefab;
    public GameObject iconPrefab;
    public List<ModuleInfo> moduleInfos = new List<ModuleInfo>();
}

public class PartVariant
{
    public string Name;
    public PartVariant(string name) { Name = name; }
}

public class ModulePartVariants : PartModule
{
    [KSPField(isPersistant = true)] public string selectedVariant = "";
    public readonly List<PartVariant> variantList = new List<PartVariant>();
    public PartVariant SelectedVariant { get { return variantList.FirstOrDefault(v => v.Name == selectedVariant) ?? variantList.FirstOrDefault(); } }
    public override void OnLoad(ConfigNode node) { foreach (ConfigNode v in node.GetNodes("VARIANT")) variantList.Add(new PartVariant(v.GetValue("name"))); }
    public override void OnStart(StartState state)
    {
        if (variantList.Count == 0)
        {
            ConfigNode config = part.partInfo.partConfig.GetNodes("MODULE").FirstOrDefault(n => n.GetValue("name") == moduleName);
            if (config != null) OnLoad(config);
        }
    }
    public void SetVariant(string variantName)
    {
        selectedVariant = variantName;
        GameEvents.onVariantApplied.Fire(part, SelectedVariant);
    }
}

public class Part : MonoBehaviour
{
    public enum PhysicalSignificance { FULL, NONE }
    public static LayerMask layerMask = new LayerMask { value = 1 };
    static uint lastFlightID;

    public AvailablePart partInfo;
    public Part parent;
    public List<Part> children = new List<Part>();
    public Vessel vessel;
    public List<AttachNode> attachNodes = new List<AttachNode>();
    public AttachNode srfAttachNode;
    public float rescaleFactor = 1.25f, mass, prefabMass;
    public Vector3 CoMOffset, attPos, attPos0;
    public Quaternion attRotation = Quaternion.identity, attRotation0 = Quaternion.identity, initRotation = Quaternion.identity;
    public uint flightID;
    public List<Part> symmetryCounterparts = new List<Part>();
    public PhysicalSignificance physicalSignificance;
    public int PhysicsSignificance;
    public Rigidbody rb;
    public PartResourceList Resources = new PartResourceList();
    public double staticPressureAtm;
    public Callback OnEditorAttach;
    List<IAirstreamShield> shields = new List<IAirstreamShield>();
    // Every effect the part was asked to play, newest last: "name power".
    public static readonly List<string> EffectsPlayed = new List<string>();

    // A part without physics rides on its parent's body.
    public Rigidbody Rigidbody { get { return rb != null || parent == null ? rb : parent.Rigidbody; } }
    /// <summary>
    /// Builds a new list on each read, so adding to it or removing from it changes nothing, unlike
    /// the game's Part, which holds one module list.
    /// </summary>
    public PartModuleList Modules { get { PartModuleList l = new PartModuleList(); l.AddRange(GetComponents<PartModule>()); return l; } }
    public bool ShieldedFromAirstream { get { return shields.Count > 0; } }
    public void AddShield(IAirstreamShield s) { if (!shields.Contains(s)) shields.Add(s); }
    public void RemoveShield(IAirstreamShield s) { shields.Remove(s); }

    public T FindModuleImplementing<T>() where T : class { return GetComponents<PartModule>().OfType<T>().FirstOrDefault(); }
    public List<T> FindModulesImplementing<T>() where T : class { return GetComponents<PartModule>().OfType<T>().ToList(); }

    Transform Model { get { return transform.Find("model") ?? transform; } }
    public Transform FindModelTransform(string name) { return FindModelTransforms(name).FirstOrDefault(); }
    public Transform[] FindModelTransforms(string name) { return Model.GetComponentsInChildren<Transform>(true).Where(t => t.name == name).ToArray(); }
    public Animation[] FindModelAnimators(string clip) { return Model.GetComponentsInChildren<Animation>(true).Where(a => a[clip] != null).ToArray(); }
    public AttachNode FindAttachNode(string id) { return attachNodes.FirstOrDefault(n => n.id == id) ?? (srfAttachNode != null && srfAttachNode.id == id ? srfAttachNode : null); }
    public AttachNode FindAttachNodeByPart(Part p) { return p == null ? null : attachNodes.FirstOrDefault(n => n.attachedPart == p) ?? (srfAttachNode != null && srfAttachNode.attachedPart == p ? srfAttachNode : null); }

    public void Effect(string effectName, float effectPower = 1f, int transformIndex = -1)
    {
        // Only records the request in EffectsPlayed and plays nothing, unlike the game, which runs
        // the named effect.
        EffectsPlayed.Add(partInfo.name + " " + effectName + " " + effectPower.ToString("0.##", CultureInfo.InvariantCulture));
    }

    public void AddForceAtPosition(Vector3 force, Vector3 position) { if (rb != null) rb.AddForceAtPosition(force, position); }

    // Mass and cost with the modules' modifiers, as the game adds them up.
    public float GetModuleMass(float defaultMass) { return FindModulesImplementing<IPartMassModifier>().Sum(m => m.GetModuleMass(defaultMass, ModifierStagingSituation.CURRENT)); }
    public float GetModuleCosts(float defaultCost) { return FindModulesImplementing<IPartCostModifier>().Sum(m => m.GetModuleCost(defaultCost, ModifierStagingSituation.CURRENT)); }
    public void UpdateMass() { mass = prefabMass + GetModuleMass(prefabMass); }

    public double GetResourceMass() { return Resources.Sum(r => r.amount * PartResourceLibrary.Density(r.resourceName)); }

    // Draws (or, negative, stores) a resource from the parts of the vessel; returns what was moved.
    public double RequestResource(string resourceName, double demand)
    {
        // Takes from every part of the vessel in list order, ignoring the flow modes, crossfeed
        // and stage priority that the game applies.
        IEnumerable<Part> pool = vessel != null ? (IEnumerable<Part>)vessel.parts : new[] { this };
        double moved = 0;
        foreach (PartResource r in pool.Select(p => p.Resources.Get(resourceName)).Where(r => r != null))
        {
            double take = demand > 0 ? Math.Min(r.amount, demand - moved) : Math.Max(r.amount - r.maxAmount, demand - moved);
            r.amount -= take;
            moved += take;
        }
        return moved;
    }

    // Parts below this one, this one first.
    public IEnumerable<Part> Subtree() { yield return this; foreach (Part c in children.ToArray()) foreach (Part p in c.Subtree()) yield return p; }

    // Comes off its parent and takes its subtree onto a new vessel at once.
    public void decouple()
    {
        if (parent == null) return;
        foreach (AttachNode n in parent.attachNodes.Concat(new[] { parent.srfAttachNode }).Where(n => n != null && n.attachedPart == this)) { n.attachedPart = null; n.attachedPartId = 0; }
        foreach (AttachNode n in attachNodes.Concat(new[] { srfAttachNode }).Where(n => n != null && n.attachedPart == parent)) { n.attachedPart = null; n.attachedPartId = 0; }
        parent.children.Remove(this);
        parent = null;
        FixedJoint joint = GetComponent<FixedJoint>();
        if (joint != null) DestroyImmediate(joint);
        Vessel.Split(vessel, this);
    }

    internal static Part Create(AvailablePart info)
    {
        GameObject g = UnityEngine.Object.Instantiate(info.partPrefab.gameObject, Vector3.zero, Quaternion.identity);
        g.SetActive(true);
        Part p = g.GetComponent<Part>();
        p.flightID = ++lastFlightID;
        return p;
    }

    protected override UnityEngine.Object Copy(Dictionary<UnityEngine.Object, UnityEngine.Object> map)
    {
        Part p = (Part)base.Copy(map);
        p.children = new List<Part>();
        p.shields = new List<IAirstreamShield>();
        p.parent = null; p.vessel = null; p.rb = null;
        p.symmetryCounterparts = new List<Part>();
        p.attachNodes = attachNodes.Select(n => n.Clone(p)).ToList();
        p.srfAttachNode = srfAttachNode != null ? srfAttachNode.Clone(p) : null;
        p.Resources = new PartResourceList();
        foreach (PartResource r in Resources) p.Resources.Add(new PartResource { resourceName = r.resourceName, amount = r.amount, maxAmount = r.maxAmount, part = p });
        return p;
    }
}
