// Stand-in for the game: scenes and add-ons, game events, the editor, messages, input locks, cameras,
// timing and the small utilities the plug-in reads. Plain values the host sets, and records of what the
// code posted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// HighLogic.LoadScene first calls AddonLoader.EndScene, which destroys the scene's add-ons, the
/// editor and the launcher and fires onGUIApplicationLauncherUnreadifying. It then empties the
/// vessel lists, sets LoadedScene and builds the scene's objects. Only after that does StartAddons
/// create each [KSPAddon] whose Startup matches, which is why add-ons can find EditorLogic.fetch or
/// CameraManager.Instance in Awake. All state is static and shared across calls, so a test must
/// call StandIn.Reset between runs.
/// </summary>
public enum GameScenes { LOADING = 0, MAINMENU = 2, EDITOR = 6, FLIGHT = 7 }

public class UISkinDef { }

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static GUISkin Skin = new GUISkin();
    public static UISkinDef UISkin = new UISkinDef();

    // Leaves the scene (its add-ons go) and starts the next with its add-ons, as the game does.
    public static void LoadScene(GameScenes scene)
    {
        AddonLoader.EndScene();
        EngineLoop.UnloadScene();
        FlightGlobals.VesselsLoaded.Clear();
        FlightGlobals.ActiveVessel = null;
        LoadedScene = scene;
        if (scene == GameScenes.EDITOR) new GameObject("EditorLogic").AddComponent<EditorLogic>();
        // Here the launcher exists only in flight, so onGUIApplicationLauncherReady fires only
        // when a flight scene loads. The game also shows the launcher in the editor and other
        // scenes and fires the event there.
        if (scene == GameScenes.FLIGHT)
        {
            new GameObject("ApplicationLauncher").AddComponent<KSP.UI.Screens.ApplicationLauncher>();
            GameObject cam = new GameObject("FlightCamera");
            cam.AddComponent<Camera>();
            CameraManager.Instance = cam.AddComponent<CameraManager>();
        }
        AddonLoader.StartAddons(scene == GameScenes.MAINMENU ? KSPAddon.Startup.MainMenu
            : scene == GameScenes.EDITOR ? KSPAddon.Startup.EditorAny
            : scene == GameScenes.FLIGHT ? KSPAddon.Startup.Flight : KSPAddon.Startup.Instantly);
        if (scene == GameScenes.FLIGHT)
        {
            KSP.UI.Screens.ApplicationLauncher.Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }
    }
}

// Creates each [KSPAddon] of the loaded assemblies when its scene starts; a "once" add-on only the first time.
public static class AddonLoader
{
    static readonly HashSet<Type> started = new HashSet<Type>();
    static readonly List<GameObject> scene = new List<GameObject>();
    internal static void Reset() { started.Clear(); scene.Clear(); }
    public static void StartAddons(KSPAddon.Startup startup)
    {
        foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
            foreach (Type t in a.assembly.GetTypes())
            {
                KSPAddon addon = (KSPAddon)t.GetCustomAttributes(typeof(KSPAddon), false).FirstOrDefault();
                if (addon == null || addon.startup != startup || (addon.once && started.Contains(t))) continue;
                started.Add(t);
                GameObject g = new GameObject(t.Name);
                g.AddComponent(t);
                if (!addon.once) scene.Add(g);
            }
    }
    internal static void EndScene()
    {
        foreach (GameObject g in scene) UnityEngine.Object.Destroy(g);
        scene.Clear();
        if (EditorLogic.fetch != null) UnityEngine.Object.Destroy(EditorLogic.fetch.gameObject);
        KSP.UI.Screens.ApplicationLauncher.Ready = false;
        if (KSP.UI.Screens.ApplicationLauncher.Instance != null)
        {
            GameEvents.onGUIApplicationLauncherUnreadifying.Fire(HighLogic.LoadedScene);
            UnityEngine.Object.Destroy(KSP.UI.Screens.ApplicationLauncher.Instance.gameObject);
        }
    }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    internal void Clear() { handlers.Clear(); }
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire() { foreach (OnEvent e in handlers.ToArray()) e(); }
}
public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    internal void Clear() { handlers.Clear(); }
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire(T data) { foreach (OnEvent e in handlers.ToArray()) e(data); }
}
public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 a, T2 b);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    internal void Clear() { handlers.Clear(); }
    public void Add(OnEvent e) { handlers.Add(e); }
    public void Remove(OnEvent e) { handlers.Remove(e); }
    public void Fire(T1 a, T2 b) { foreach (OnEvent e in handlers.ToArray()) e(a, b); }
}

public enum ConstructionEventType { PartCreated, PartAttached, PartDetached, PartOffsetting, PartOffset, PartRotating, PartRotated }

public static class GameEvents
{
    public static readonly EventData<ConstructionEventType, Part> onEditorPartEvent = new EventData<ConstructionEventType, Part>();
    public static readonly EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventData<GameScenes> onGUIApplicationLauncherUnreadifying = new EventData<GameScenes>();
    public static readonly EventVoid onHideUI = new EventVoid(), onShowUI = new EventVoid(), onTimeWarpRateChanged = new EventVoid();
    public static readonly EventData<Part, PartVariant> onVariantApplied = new EventData<Part, PartVariant>();
    public static readonly EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>(), onVesselGoOnRails = new EventData<Vessel>(), onVesselWasModified = new EventData<Vessel>();
}

public class ShipConstruct
{
    public string shipName = "";
    public List<Part> parts = new List<Part>();
}

// The editor: the ship being built, the part in hand, and the editor's own moves, as the host scripts them.
public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public static Part SelectedPart, RootPart;
    public ShipConstruct ship = new ShipConstruct();
    public Camera editorCamera;
    public Quaternion vesselRotation = Quaternion.identity;

    void Awake()
    {
        fetch = this;
        SelectedPart = RootPart = null;
        editorCamera = new GameObject("EditorCamera").AddComponent<Camera>();
        editorCamera.transform.SetParent(transform, false);
    }

    // A new part in hand, or the root of an empty ship; its modules start at once, in hand too.
    public Part SpawnPart(AvailablePart info)
    {
        Part p = Part.Create(info);
        p.transform.rotation = vesselRotation * p.initRotation;
        if (RootPart == null) RootPart = p;
        else SelectedPart = p;
        GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartCreated, p);
        if (p == RootPart) ship.parts.Add(p);
        ShipConstruction.Start(p, PartModule.StartState.Editor);
        return p;
    }

    // Attaches a part by its node to a node of another part: the nodes meet, the part joins the ship. Its
    // symmetry counterparts come along, each onto the node of that part at the same place turned about its axis.
    // An attached part is moved as the player drags it: it comes off into the hand and is attached two frames later.
    public void Attach(Part p, string nodeId, Part to, string toNodeId)
    {
        if (p.parent != null) { StartCoroutine(Move(p, nodeId, to, toNodeId)); return; }
        AttachNode at = to.FindAttachNode(toNodeId);
        Join(p, nodeId, to, at);
        for (int k = 0; k < p.symmetryCounterparts.Count; k++)
        {
            Quaternion turn = Quaternion.AngleAxis(360f * (k + 1) / (p.symmetryCounterparts.Count + 1), Vector3.up);
            AttachNode mirror = to.attachNodes.FirstOrDefault(n => (n.position - turn * at.position).sqrMagnitude < 1e-4f);
            if (mirror == null) continue;
            p.symmetryCounterparts[k].transform.rotation = to.transform.rotation * turn * Quaternion.Inverse(to.transform.rotation) * p.transform.rotation;
            Join(p.symmetryCounterparts[k], nodeId, to, mirror);
        }
        if (p.OnEditorAttach != null) p.OnEditorAttach();
        GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartAttached, p);
        GameEvents.onEditorShipModified.Fire(ship);
    }

    void Join(Part p, string nodeId, Part to, AttachNode at)
    {
        AttachNode own = p.FindAttachNode(nodeId);
        if (p.parent != null) Detach(p);
        p.parent = to;
        to.children.Add(p);
        at.attachedPart = p; at.attachedPartId = p.flightID;
        own.attachedPart = to; own.attachedPartId = to.flightID;
        p.transform.position += to.transform.TransformPoint(at.position) - p.transform.TransformPoint(own.position);
        p.attPos0 = to.transform.InverseTransformPoint(p.transform.position);
        foreach (Part q in p.Subtree()) if (!ship.parts.Contains(q)) ship.parts.Add(q);
        if (SelectedPart == p) SelectedPart = null;
    }

    static void Detach(Part p)
    {
        p.parent.children.Remove(p);
        foreach (AttachNode n in p.parent.attachNodes) if (n.attachedPart == p) n.attachedPart = null;
        foreach (AttachNode n in p.attachNodes) if (n.attachedPart == p.parent) n.attachedPart = null;
        p.parent = null;
    }

    System.Collections.IEnumerator Move(Part p, string nodeId, Part to, string toNodeId)
    {
        Detach(p);
        SelectedPart = p;
        yield return null;
        yield return null;
        Attach(p, nodeId, to, toNodeId);
    }

    void OnDestroy() { if (fetch == this) fetch = null; }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }
public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
}
public static class ScreenMessages
{
    // Every message posted, oldest first; the host prints and clears it.
    public static readonly List<ScreenMessage> Posted = new List<ScreenMessage>();
    public static ScreenMessage PostScreenMessage(string message, float duration = 3f, ScreenMessageStyle style = ScreenMessageStyle.UPPER_CENTER)
    {
        ScreenMessage m = new ScreenMessage { message = message, duration = duration, style = style };
        Posted.Add(m);
        return m;
    }
}

[Flags]
public enum ControlTypes : ulong { None = 0, KEYBOARDINPUT = 1, EDITOR_UI = 2 }
public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) { lockStack[lockID] = locks; return locks; }
    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
    public static ControlTypes GetControlLock(string lockID) { ControlTypes c; return lockStack.TryGetValue(lockID, out c) ? c : ControlTypes.None; }
}

public static class MonoUtilities
{
    /// <summary>
    /// The body is empty, so nothing is redrawn. In the game this refreshes the part's right-click
    /// window so that changed fields show.
    /// </summary>
    public static void RefreshPartContextWindow(Part part) { }
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "./";
    public static string PrintTimeCompact(double time, bool explicitPositive)
    {
        TimeSpan t = TimeSpan.FromSeconds(Math.Floor(time));
        return (explicitPositive ? "+" : "") + (t.TotalHours >= 1 ? ((int)t.TotalHours) + ":" + t.ToString(@"mm\:ss") : t.ToString(@"m\:ss"));
    }
    public static string PrintDateCompact(double time, bool includeTime, bool includeSeconds)
    {
        TimeSpan t = TimeSpan.FromSeconds(Math.Floor(time));
        return "Y" + (t.Days / 426 + 1) + ", D" + (t.Days % 426 + 1) + (includeTime ? ", " + t.ToString(includeSeconds ? @"hh\:mm\:ss" : @"hh\:mm") : "");
    }
}

public static class Versioning
{
    public static int version_major = 1, version_minor = 12, Revision = 5;
}

public static class GameSettings
{
    public static float UI_SCALE = 1f;
}

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance;
    public CameraMode currentCameraMode;
    public static Camera GetCurrentCamera() { return Instance != null ? Instance.GetComponent<Camera>() : null; }
}

public class FXCamera : MonoBehaviour
{
    public static FXCamera Instance;
}

public static class Mouse
{
    public static Part HoveredPart;
}

// Callbacks run once a frame in the order of their stage.
public static class TimingManager
{
    public enum TimingStage { Early, Earlyish, Normal, FashionablyLate, Late, BetterLateThanNever }
    static readonly SortedDictionary<TimingStage, List<Callback>> stages = new SortedDictionary<TimingStage, List<Callback>>();
    static TimingManager() { EngineLoop.Updating += Run; }
    public static void UpdateAdd(TimingStage stage, Callback c)
    {
        List<Callback> l;
        if (!stages.TryGetValue(stage, out l)) stages[stage] = l = new List<Callback>();
        l.Add(c);
    }
    public static void UpdateRemove(TimingStage stage, Callback c) { List<Callback> l; if (stages.TryGetValue(stage, out l)) l.Remove(c); }
    static void Run() { foreach (var s in stages.ToArray()) foreach (Callback c in s.Value.ToArray()) c(); }
    internal static void Reset() { stages.Clear(); }
}

// The stand-in's own: a fresh game for the next run in the same process (the tests'), as a new launch is.
public static class StandIn
{
    public static void Reset()
    {
        EngineLoop.Reset();
        HighLogic.LoadedScene = GameScenes.LOADING;
        AddonLoader.Reset();
        foreach (var f in typeof(GameEvents).GetFields()) f.FieldType.GetMethod("Clear", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(f.GetValue(null), null);
        EditorLogic.fetch = null;
        EditorLogic.SelectedPart = EditorLogic.RootPart = null;
        ScreenMessages.Posted.Clear();
        InputLockManager.lockStack.Clear();
        Versioning.version_major = 1; Versioning.version_minor = 12; Versioning.Revision = 5;
        CameraManager.Instance = null;
        FXCamera.Instance = null;
        Mouse.HoveredPart = null;
        TimingManager.Reset();
        FlightGlobals.ActiveVessel = null;
        FlightGlobals.currentMainBody = null;
        FlightGlobals.VesselsLoaded.Clear();
        Planetarium.fetch = null;
        Planetarium.SetUniversalTime(0);
        TimeWarp.Set(1f, TimeWarp.Modes.HIGH);
        FlightInputHandler.state.CopyFrom(new FlightCtrlState());
        PartLoader.LoadedPartsList.Clear();
        GameDatabase.Instance = null;
        AssemblyLoader.loadedAssemblies.Clear();
        PartResourceLibrary.densities.Clear();
        Part.EffectsPlayed.Clear();
        PopupDialog.Open.Clear();
        KSP.UI.Screens.ApplicationLauncher.Ready = false;
        LoadingScreen.Instance = null;
    }
}
