// The start: plays the game's part for one scene, with the stand-in doing the engine's and the game's work.
// dotnet run --project example -- <game folder> <scenario.cfg>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using KSP.UI.Screens;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        // Returns 2 with a usage line unless there are exactly two arguments, otherwise 0 after
        // the whole run; Start must finish before Run, since Run relies on the scene, vessel and
        // output that Start sets up.
        if (args.Length != 2) { Console.WriteLine("usage: example <game folder> <scenario.cfg>"); return 2; }
        // ConfigNode.Load wraps the file in a root node, so this takes the first top-level
        // SCENARIO node, and every later setting and AT node is read from it.
        ConfigNode scenario = ConfigNode.Load(args[1]).GetNode("SCENARIO");
        Host.Start(args[0], scenario, Console.Out);
        Host.Run(scenario);
        return 0;
    }
}

public static class Host
{
    /// <summary>
    /// Invariant culture, so every number in the scenario parses and prints with a dot as the
    /// decimal separator, whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;
    static TextWriter output = Console.Out;
    /// <summary>
    /// Holds the last line printed for each effect, so Flush prints an effect only when it differs
    /// from the last one printed under the same key; with entries "a b 1", "a b 1", "a b 2", only
    /// the first and third print.
    /// </summary>
    static readonly Dictionary<string, string> effects = new Dictionary<string, string>();

    // Loads the plug-in and the game folder as the game does, and starts the scene with its ship.
    public static void Start(string gameFolder, ConfigNode scenario, TextWriter writer)
    {
        // Set first, so every Say and Flush in the rest of Start already writes to the caller's
        // writer.
        output = writer;
        KSPUtil.ApplicationRootPath = Path.GetFullPath(gameFolder) + "/";
        // Only the exact text "true" turns Module Manager on; any other value or a missing key
        // leaves it off.
        bool mm = scenario.GetValue("moduleManager") == "true";
        // When the game folder has GameData/MarsScienceLab/Plugins, the plug-in's DLLs found there are loaded from
        // there, as the game loads them; otherwise the build's own.
        string plugins = Path.GetFullPath(Path.Combine(gameFolder, "GameData", "MarsScienceLab", "Plugins"));
        // A load context of its own, so each DLL in the game folder is loaded from its path, apart
        // from the default context that holds the build's assemblies.
        AssemblyLoadContext installed = new AssemblyLoadContext("GameData");
        foreach (string name in new[] { "MSLCuriosity", "MSLSkyCrane", "MSLAeroshell" })
        {
            string dll = Path.Combine(plugins, name + ".dll");
            // There are three cases. With no Plugins folder, the build's assembly of that name is
            // loaded. With the folder and the DLL, that file is loaded. With the folder but
            // without the DLL, neither is loaded, so that plug-in is absent.
            if (!Directory.Exists(plugins)) Load(Assembly.Load(name));
            else if (File.Exists(dll)) Load(installed.LoadFromAssemblyPath(dll));
        }
        // Added after the three plug-ins, so it follows them in AssemblyLoader.loadedAssemblies.
        if (mm) Load(Assembly.Load("ModuleManager"));
        // Other plug-ins the scenario says are installed: the stand-in of that name where there is one (RealChute,
        // FerramAerospaceResearch), else an empty assembly of that name.
        foreach (string name in scenario.GetValues("assembly"))
            Load(File.Exists(Path.Combine(AppContext.BaseDirectory, name + ".dll")) ? Assembly.Load(name)
                : AssemblyBuilder.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run));
        // A fresh database, filled first from the game folder's GameData and then with every file
        // of the Localization folder beside the program, each added as the root node that
        // ConfigNode.Load returns.
        GameDatabase.Instance = new GameDatabase();
        GameDatabase.Instance.Load(Path.Combine(gameFolder, "GameData"));
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Localization")))
            GameDatabase.Instance.Add(ConfigNode.Load(file));
        // The first BODY becomes the main body when none is set yet. Each later one replaces
        // Planetarium.fetch with a new Planetarium whose Sun is that body, so with three BODY
        // nodes the second is the Sun only until the third takes its place.
        foreach (ConfigNode body in scenario.GetNodes("BODY"))
        {
            CelestialBody b = CelestialBody.Create(body);
            if (FlightGlobals.currentMainBody == null) FlightGlobals.currentMainBody = b;
            else Planetarium.fetch = new Planetarium { Sun = b };
        }
        // The game always has a Sun: far off on the +x side unless the scenario gives and places one.
        if (Planetarium.fetch == null)
        {
            // Parse returns a root node holding just the name and radius values.
            Planetarium.fetch = new Planetarium { Sun = CelestialBody.Create(ConfigNode.Parse("name = Sun\nradius = 261600000")) };
            Planetarium.fetch.Sun.position = new Vector3d(1.5e11, 0, 0);
        }

        if (scenario.HasValue("version"))
        {
            // "1.12.5" gives major 1, minor 12, Revision 5; the text needs at least three
            // dot-separated integers, or the indexing or int.Parse throws.
            int[] version = scenario.GetValue("version").Split('.').Select(int.Parse).ToArray();
            Versioning.version_major = version[0]; Versioning.version_minor = version[1]; Versioning.Revision = version[2];
        }
        // Order matters here. The loading screen object exists before addons marked Instantly
        // start, and Module Manager's post-patch pass then sees every loaded assembly. Only after
        // that is the loading screen run and what it logged flushed.
        new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
        AddonLoader.StartAddons(KSPAddon.Startup.Instantly);
        if (mm) ModuleManager.PostPatchLoader.Run(AssemblyLoader.loadedAssemblies.Select(a => a.assembly));
        LoadingScreen.Instance.Run();
        Flush();

        // Defaults to FLIGHT; the name must match a GameScenes member exactly, since this
        // Enum.Parse overload is case-sensitive.
        GameScenes scene = (GameScenes)Enum.Parse(typeof(GameScenes), scenario.GetValue("scene") ?? "FLIGHT");
        HighLogic.LoadScene(scene);
        // A craft file path, taken relative to the game folder, wins over an inline VESSEL node; a
        // craft path to a missing file yields null and no ship.
        ConfigNode craft = scenario.HasValue("craft") ? ConfigNode.Load(Path.Combine(gameFolder, scenario.GetValue("craft"))) : scenario.GetNode("VESSEL");
        // In the editor the craft's first part becomes the root part, and the start runs from it
        // in editor state.
        if (craft != null && scene == GameScenes.EDITOR)
        {
            ShipConstruct ship = ShipConstruction.LoadShip(craft);
            EditorLogic.fetch.ship = ship;
            EditorLogic.RootPart = ship.parts[0];
            ShipConstruction.Start(ship.parts[0], PartModule.StartState.Editor);
        }
        // In flight, the AT inputs due at time 0 or earlier are applied after the vessel is made
        // active but before the start, so a landed value among them decides between Landed and
        // Flying. In every other case the else branch applies them, after the editor start when
        // there is one.
        if (craft != null && scene == GameScenes.FLIGHT)
        {
            ShipConstruct ship = ShipConstruction.LoadShip(craft);
            Vessel v = Vessel.Create(ship.parts[0], ship.shipName);
            FlightGlobals.ActiveVessel = v;
            foreach (ConfigNode at in scenario.GetNodes("AT").Where(a => Time(a) <= 0)) Apply(at);
            ShipConstruction.Start(v.rootPart, v.Landed ? PartModule.StartState.Landed : PartModule.StartState.Flying);
        }
        else foreach (ConfigNode at in scenario.GetNodes("AT").Where(a => Time(a) <= 0)) Apply(at);
        // Prints what the start and the time-0 inputs posted.
        Flush();
    }

    /// <summary>
    /// Each assembly is wrapped and appended in call order, which is the order loadedAssemblies
    /// then holds.
    /// </summary>
    static void Load(Assembly a) { AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(a)); }

    /// <summary>
    /// A missing time counts as 0, so an AT node without one is applied during Start, not in Run.
    /// </summary>
    static double Time(ConfigNode at) { return double.Parse(at.GetValue("time") ?? "0", C); }

    // Frames for the scenario's duration, with its inputs and prints at their times.
    public static void Run(ConfigNode scenario)
    {
        // Only inputs after time 0 wait here, sorted by time; OrderBy is stable, so inputs with
        // equal times keep their file order.
        List<ConfigNode> pending = scenario.GetNodes("AT").Where(a => Time(a) > 0).OrderBy(Time).ToList();
        double duration = double.Parse(scenario.GetValue("duration") ?? "0", C);
        // The 1e-6 margin keeps rounding in the summed frame times from adding a frame: with
        // duration 1, the loop ends once time reaches 0.999999.
        while (UnityEngine.Time.time < duration - 1e-6)
        {
            EngineLoop.Frame();
            // Inputs due by the time reached after this frame are applied before the frame's
            // output is flushed, so an AT at time 0.5 takes effect on the first frame whose time
            // reaches 0.499999.
            while (pending.Count > 0 && Time(pending[0]) <= UnityEngine.Time.time + 1e-6) { Apply(pending[0]); pending.RemoveAt(0); }
            Flush();
        }
    }

    /// <summary>
    /// Each line gets the scene time to two decimals, as in "[1.50] LOG text".
    /// </summary>
    static void Say(string line) { output.WriteLine("[" + UnityEngine.Time.time.ToString("F2", C) + "] " + line); }

    // What the code posted since the last frame: the log, screen messages, popups and effects that changed.
    static void Flush()
    {
        // Output order is logs, then screen messages, then effects, then popups; the first three
        // lists are cleared after printing, so each entry prints once.
        foreach (string line in UnityEngine.Debug.Logged) Say("LOG " + line);
        UnityEngine.Debug.Logged.Clear();
        foreach (ScreenMessage m in ScreenMessages.Posted) Say("MESSAGE " + m.message);
        ScreenMessages.Posted.Clear();
        foreach (string e in Part.EffectsPlayed)
        {
            // The key is everything before the last space; each entry needs a space, since
            // LastIndexOf otherwise gives -1 and Substring throws.
            string key = e.Substring(0, e.LastIndexOf(' ')), old;
            if (!effects.TryGetValue(key, out old) || old != e) Say("EFFECT " + e);
            effects[key] = e;
        }
        Part.EffectsPlayed.Clear();
        // Popups are not cleared, since they stay open; the shown set keeps each one from printing
        // again on later frames.
        foreach (PopupDialog p in PopupDialog.Open.Where(p => !shown.Contains(p))) { Say("POPUP " + p.Text); shown.Add(p); }
    }
    /// <summary>
    /// Grows for the whole run; a dismissed popup stays in it.
    /// </summary>
    static readonly HashSet<PopupDialog> shown = new HashSet<PopupDialog>();

    static IEnumerable<Part> Parts()
    {
        // In the editor this is the ship's parts plus the selected part, which may not be attached
        // yet; Distinct keeps a selected part that is already on the ship from counting twice in
        // FindPart's numbering.
        if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null)
            return EditorLogic.fetch.ship.parts.Concat(EditorLogic.SelectedPart != null ? new[] { EditorLogic.SelectedPart } : new Part[0]).Distinct();
        // Otherwise every part of each loaded vessel, skipping vessels that Unity's bool
        // conversion treats as missing or destroyed.
        return FlightGlobals.VesselsLoaded.Where(v => v).SelectMany(v => v.parts);
    }
    public static Part FindPart(string name)
    {
        // "name#n" picks the n-th match, counted from 0 in Parts order, so "x#1" is the second
        // part named x. Without "#" it is the first match, and an index past the matches gives
        // null.
        string[] s = name.Split('#');
        List<Part> found = Parts().Where(p => p && p.partInfo.name == s[0]).ToList();
        int i = s.Length > 1 ? int.Parse(s[1], C) : 0;
        return i < found.Count ? found[i] : null;
    }
    /// <summary>
    /// Matches the vessel name exactly; null when no loaded vessel has it.
    /// </summary>
    static Vessel FindVessel(string name) { return FlightGlobals.VesselsLoaded.FirstOrDefault(v => v && v.vesselName == name); }

    /// <summary>
    /// Expects three comma-separated numbers, such as "0,1,0"; any other count throws.
    /// </summary>
    static Vector3 V(string s) { return ConfigNode.ParseVector3(s); }
    static double D(string s) { return double.Parse(s, C); }

    // One set of inputs; see the README for the keys.
    public static void Apply(ConfigNode at)
    {
        // Values run in file order and share v, so a vessel key redirects only the keys after it
        // within this AT node; activeVessel also changes the game's active vessel.
        Vessel v = FlightGlobals.ActiveVessel;
        foreach (ConfigNode.Value kv in at.values)
        {
            string key = kv.name, value = kv.value;
            // Words split on spaces; runs of spaces produce no empty words.
            string[] w = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            FlightCtrlState input = FlightInputHandler.state;
            switch (key)
            {
                // Read by Time when scheduling, so nothing to do here.
                case "time": break;
                case "vessel": v = FindVessel(value); break;
                case "activeVessel": FlightGlobals.ActiveVessel = v = FindVessel(value); break;
                // These vessel keys need v to be set: with no active vessel, or after a vessel key
                // that names none, they throw.
                case "altitude": v.altitude = D(value); break;
                case "radarAltitude": v.radarAltitude = D(value); break;
                case "srfSpeed": v.srfSpeed = D(value); break;
                case "verticalSpeed": v.verticalSpeed = D(value); break;
                case "mach": v.mach = D(value); break;
                case "geeForce": v.geeForce = D(value); break;
                case "atmDensity": v.atmDensity = D(value); break;
                case "latitude": v.latitude = D(value); break;
                case "longitude": v.longitude = D(value); break;
                case "srf_velocity": v.srf_velocity = V(value); break;
                // Only the exact text "true" lands the vessel; anything else marks it not landed.
                case "landed": v.Landed = value == "true"; break;
                case "packed":
                    v.packed = value == "true";
                    // Firing the rails events lets listeners react as they would to the game
                    // packing or unpacking the vessel.
                    if (v.packed) GameEvents.onVesselGoOnRails.Fire(v); else GameEvents.onVesselGoOffRails.Fire(v);
                    break;
                case "throttle": input.mainThrottle = float.Parse(value, C); break;
                case "pitch": input.pitch = float.Parse(value, C); break;
                case "roll": input.roll = float.Parse(value, C); break;
                case "yaw": input.yaw = float.Parse(value, C); break;
                case "wheelThrottle": input.wheelThrottle = float.Parse(value, C); break;
                case "wheelSteer": input.wheelSteer = float.Parse(value, C); break;
                // Two words: a KSPActionGroup member name, then "true" to turn the group on or
                // anything else to turn it off.
                case "actionGroup": v.ActionGroups.SetGroup((KSPActionGroup)Enum.Parse(typeof(KSPActionGroup), w[0]), w[1] == "true"); break;
                case "ut": Planetarium.SetUniversalTime(D(value)); break;
                // A rate and an optional mode name; without a mode, HIGH is used.
                case "warp": TimeWarp.Set(float.Parse(w[0], C), w.Length > 1 ? (TimeWarp.Modes)Enum.Parse(typeof(TimeWarp.Modes), w[1]) : TimeWarp.Modes.HIGH); break;
                case "sun": Planetarium.fetch.Sun.position = V(value); break;
                case "select": EditorLogic.SelectedPart = FindPart(value); break;
                case "hover": Mouse.HoveredPart = FindPart(value); break;
                // Six comma-separated numbers, a position then a direction. The current scene's
                // camera is moved there, looking that way, and the mouse is set to the screen
                // centre, which the camera looks straight through.
                case "mouseRay":
                    {
                        float[] f = value.Split(',').Select(x => float.Parse(x, C)).ToArray();
                        Camera cam = HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch.editorCamera : CameraManager.GetCurrentCamera();
                        cam.transform.position = new Vector3(f[0], f[1], f[2]);
                        cam.transform.rotation = Quaternion.LookRotation(new Vector3(f[3], f[4], f[5]), Vector3.up);
                        Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                        break;
                    }
                // Part name, then member name; field takes all remaining words as the value, so
                // values containing spaces survive the split.
                case "event": Event(w[0], w[1]); break;
                case "action": Action(w[0], w[1]); break;
                case "field": SetField(w[0], w[1], string.Join(" ", w.Skip(2))); break;
                case "spawn": EditorLogic.fetch.SpawnPart(PartLoader.getPartInfoByName(value)); break;
                case "attach": EditorLogic.fetch.Attach(FindPart(w[0]), w[1], FindPart(w[2]), w[3]); break;
                // Clicks every registered toolbar button once, toggling each between on and off.
                case "toolbar": ApplicationLauncher.Instance.buttons.ForEach(b => b.Click()); break;
                case "click": UnityEngine.GUI.Click(value); break;
                case "type": UnityEngine.GUI.Type(w[0], string.Join(" ", w.Skip(1))); break;
                case "slide": UnityEngine.GUI.Slide(int.Parse(w[0], C), float.Parse(w[1], C)); break;
                // Tries each open popup, oldest first, and stops at the first with a button of
                // that text; when none has one, a NOTE is printed instead of an error.
                case "popupClick": if (!PopupDialog.Open.Any(p => p.Click(value))) Say("NOTE no popup button " + value); break;
                case "popupType": if (!PopupDialog.Open.Any(p => p.Type(value))) Say("NOTE no popup text input"); break;
                case "print": Print(w); break;
                // An unknown key prints a NOTE and the remaining keys still run.
                default: Say("NOTE unknown input " + key); break;
            }
        }
    }

    // Name#n: the one of the n-th module (from 0) of the part that has it.
    static T Pick<T>(Part p, string name, Func<PartModule, string, T> get) where T : class
    {
        // get maps a module and the bare name to a member or null; non-null results count in
        // module order, so "x#1" is the member from the second module that has x. A null part
        // gives null.
        string[] s = name.Split('#');
        return p == null ? null : p.Modules.Select(m => get(m, s[0])).Where(x => x != null).Skip(s.Length > 1 ? int.Parse(s[1], C) : 0).FirstOrDefault();
    }

    static void Event(string partName, string name)
    {
        BaseEvent e = Pick(FindPart(partName), name, (m, n) => m.Events[n]);
        if (e == null) { Say("NOTE no event " + name + " on " + partName); return; }
        // The CLICK line prints now, before Invoke, so it precedes anything the event posts, which
        // appears at the next Flush.
        Say("CLICK " + partName + " " + e.guiName);
        e.Invoke();
    }

    static void Action(string partName, string name)
    {
        BaseAction a = Pick(FindPart(partName), name, (m, n) => m.Actions[n]);
        if (a == null) { Say("NOTE no action " + name + " on " + partName); return; }
        Say("ACTION " + partName + " " + a.guiName);
        // Always fired as an activation with no action group.
        a.Invoke(new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate));
    }

    // As the part menu does: the value, then the control's change callback.
    static void SetField(string partName, string name, string value)
    {
        // The getter returns the module itself when it declares the field, so Pick yields the
        // module; the field is then looked up again with any "#n" suffix removed.
        PartModule m = Pick(FindPart(partName), name, (x, n) => x.Fields[n] != null ? x : null);
        if (m == null) { Say("NOTE no field " + name + " on " + partName); return; }
        BaseField f = m.Fields[name.Split('#')[0]];
        // Captured before Read so the callback receives the previous value; a field type that Read
        // does not handle stays unchanged, yet the callback still fires.
        object old = f.GetValue(m);
        f.Read(value, m);
        // The editor or flight control is chosen by the loaded scene; a field without that control
        // just takes the value.
        UI_Control c = HighLogic.LoadedSceneIsEditor ? f.uiControlEditor : f.uiControlFlight;
        if (c != null && c.onFieldChanged != null) c.onFieldChanged(f, old);
    }

    // The transform anywhere under the part named by the words after the part's name.
    static Transform Named(Part p, string[] what) { return p?.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == string.Join(" ", what.Skip(2))); }

    // A part's transform, or else the active scene object named by the rest of the words.
    static Transform Under(string[] what)
    {
        // When the second word names a part, this gives that part's own transform; otherwise all
        // words after the first form one scene object name.
        Part p = FindPart(what[1]);
        GameObject g = p != null ? p.gameObject : GameObject.Find(string.Join(" ", what.Skip(1)));
        return g != null ? g.transform : null;
    }

    static void Print(string[] what)
    {
        // The first word chooses what to print; the remaining words name the part, module,
        // transform or config, as each case reads them.
        switch (what[0])
        {
            case "menu":
                foreach (Part p in Parts())
                {
                    List<string> lines = new List<string>();
                    foreach (PartModule m in p.Modules)
                    {
                        bool editor = HighLogic.LoadedSceneIsEditor;
                        // Fields and events are filtered by the visibility flag for the loaded
                        // scene; events must also be active.
                        lines.AddRange(m.Fields.Where(f => editor ? f.guiActiveEditor : f.guiActive).Select(f => "  " + f.guiName + ": " + f.Text(m)));
                        lines.AddRange(m.Events.Where(e => e.active && (editor ? e.guiActiveEditor : e.guiActive)).Select(e => "  [" + e.guiName + "]"));
                    }
                    Say("MENU " + p.partInfo.title + " (" + p.partInfo.name + (p.vessel != null ? ", " + p.vessel.vesselName : "") + ")");
                    // Lines under the header go straight to output, without the time prefix.
                    foreach (string l in lines) output.WriteLine(l);
                }
                break;
            case "window":
                Say("WINDOW");
                foreach (string l in UnityEngine.GUI.Drawn) output.WriteLine("  " + l);
                break;
            case "field":
                {
                    Part p = FindPart(what[1]);
                    // Takes the first module whose moduleName matches the third word. It then
                    // reads a field of that name, public or not, else a public property, else
                    // nothing; nothing prints as an empty string.
                    PartModule m = p == null ? null : p.Modules.FirstOrDefault(x => x.moduleName == what[2]);
                    FieldInfo f = m == null ? null : m.GetType().GetField(what[3], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    object value = f != null ? f.GetValue(m) : m != null ? m.GetType().GetProperty(what[3])?.GetValue(m) : null;
                    // A list prints as its items joined with ", "; anything else goes through
                    // Convert.ToString.
                    string text = value is System.Collections.IList ? string.Join(", ", ((System.Collections.IList)value).Cast<object>().Select(x => Convert.ToString(x, C))) : Convert.ToString(value, C);
                    Say("FIELD " + string.Join(" ", what.Skip(1)) + " = " + text);
                    break;
                }
            case "info":
                {
                    // A part in the scene comes first, else the loaded prefab of that part name,
                    // so parts that are not in the scene can still be inspected.
                    Part p = FindPart(what[1]) ?? PartLoader.getPartInfoByName(what[1])?.partPrefab;
                    if (p == null) { Say("NOTE no part " + what[1]); break; }
                    // Mass and cost include what the part's modules add to the prefab values; a
                    // mass of 1.5 prints as "1.5" and 0.12345 as "0.123".
                    Say("INFO " + p.partInfo.title + " (" + p.partInfo.name + "): mass " + (p.prefabMass + p.GetModuleMass(p.prefabMass)).ToString("0.###", C)
                        + " t, cost " + (p.partInfo.cost + p.GetModuleCosts(p.partInfo.cost)).ToString("0.##", C));
                    foreach (AvailablePart.ModuleInfo m in p.partInfo.moduleInfos)
                        output.WriteLine("  " + m.moduleName + ": " + m.info.Replace("\n", "\n    "));
                    break;
                }
            case "transform":
                {
                    Part p = FindPart(what[1]);
                    // With a found part and a transform name after it, this gives the named child;
                    // otherwise Under gives the part's own transform or a scene object.
                    Transform t = p != null && what.Length > 2 ? Named(p, what) : Under(what);
                    Say(t == null ? "NOTE no transform " + string.Join(" ", what.Skip(1))
                        : "TRANSFORM " + string.Join(" ", what.Skip(1)) + (t.gameObject.activeInHierarchy ? " active" : " inactive") + " parent " + (t.parent != null ? t.parent.name : "-")
                          + " local " + t.localPosition.ToString("F3") + " " + t.localRotation.eulerAngles.ToString("F1") + " scale " + t.localScale.ToString("F3") + " world " + t.position.ToString("F3"));
                    break;
                }
            case "lines":
                // A missing object prints nothing; inactive children are included, and each line
                // shows its first and last point.
                foreach (LineRenderer l in Under(what)?.GetComponentsInChildren<LineRenderer>(true) ?? new LineRenderer[0])
                    Say("LINE " + l.name + (l.enabled ? " enabled " : " disabled ") + l.positionCount + " points"
                        + (l.positionCount > 0 ? " from " + l.GetPosition(0).ToString("F3") + " to " + l.GetPosition(l.positionCount - 1).ToString("F3") : ""));
                break;
            case "mesh":
                {
                    // Named the same way as transform: part, then child transform name; the UVs of
                    // its shared mesh print in vertex order.
                    Transform t = Named(FindPart(what[1]), what);
                    MeshFilter f = t != null ? t.GetComponent<MeshFilter>() : null;
                    Say(f == null || f.sharedMesh == null ? "NOTE no mesh " + string.Join(" ", what.Skip(1))
                        : "MESH " + string.Join(" ", what.Skip(1)) + " uv " + string.Join(" ", f.sharedMesh.uv.Select(u => "(" + u.x.ToString("F3", C) + ", " + u.y.ToString("F3", C) + ")")));
                    break;
                }
            case "torque":
                // One line for each module implementing ITorqueProvider, with the positive and
                // negative torque it reports; an unknown part prints nothing.
                foreach (PartModule m in FindPart(what[1])?.Modules.Where(m => m is ITorqueProvider) ?? new PartModule[0])
                {
                    Vector3 pos, neg;
                    ((ITorqueProvider)m).GetPotentialTorque(out pos, out neg);
                    Say("TORQUE " + what[1] + " " + m.moduleName + " pos " + pos.ToString("F3") + " neg " + neg.ToString("F3"));
                }
                break;
            case "config":
                // With two words, every database node of that type prints; a third word keeps only
                // nodes whose name value matches it.
                foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes(what[1]).Where(n => what.Length < 3 || n.GetValue("name") == what[2]))
                {
                    Say("CONFIG " + what[1]);
                    output.WriteLine(n.ToString());
                }
                break;
            case "colliders":
                foreach (Collider c in Under(what)?.GetComponentsInChildren<Collider>(true) ?? new Collider[0])
                    Say("COLLIDER " + c.name + " " + c.GetType().Name + (c.enabled ? " enabled" : " disabled"));
                break;
            case "hover": Say("HOVER " + (Mouse.HoveredPart != null ? Mouse.HoveredPart.partInfo.name : "-")); break;
            case "joints":
                // Hinge joints under the part; motor and spring targets are shown only when in
                // use.
                foreach (HingeJoint h in FindPart(what[1]).GetComponentsInChildren<HingeJoint>())
                    Say("JOINT " + h.name + " angle " + h.angle.ToString("F1", C) + (h.useMotor ? " motor " + h.motor.targetVelocity.ToString("F1", C) + " deg/s" : "")
                        + (h.useSpring ? " spring " + h.spring.targetPosition.ToString("F1", C) : ""));
                break;
            case "vessels":
                // Each loaded vessel, with the names of its parts in list order.
                foreach (Vessel v in FlightGlobals.VesselsLoaded.Where(v => v))
                    Say("VESSEL " + v.vesselName + ": " + string.Join(", ", v.parts.Select(p => p.partInfo.name)));
                break;
            default: Say("NOTE nothing to print called " + what[0]); break;
        }
    }
}
