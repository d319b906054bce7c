// Stand-in for the game: the attributes a part module is declared with, and the field, event and action
// lists the game builds from them by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using KSP.Localization;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor, groupStartCollapsed;
    public string guiName, guiUnits, guiFormat, groupName, groupDisplayName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive, guiActiveEditor, guiActiveUnfocused, groupStartCollapsed, active = true;
    public float unfocusedRange;
    public string guiName, groupName, groupDisplayName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPAction(string guiName) { this.guiName = guiName; }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, MainMenu = 2, EditorAny = -3, Flight = 7 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

[Flags]
public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

public abstract class UI_Control : Attribute
{
    public delegate void Callback(BaseField field, object oldValue);
    public UI_Scene scene = UI_Scene.All;
    public Callback onFieldChanged;
}
public class UI_Toggle : UI_Control { public string enabledText = "", disabledText = ""; }
public class UI_FloatRange : UI_Control { public float minValue, maxValue = 1f, stepIncrement = 0.05f; }
public class UI_ChooseOption : UI_Control { public string[] options, display; }

public class BasePAWGroup
{
    public string name, displayName;
    public bool startCollapsed;
    public BasePAWGroup() { }
    public BasePAWGroup(string name, string displayName, bool startCollapsed) { this.name = name; this.displayName = displayName; this.startCollapsed = startCollapsed; }
}

public class BaseField
{
    public readonly string name;
    readonly FieldInfo field;
    string rawName;
    public bool guiActive, guiActiveEditor, isPersistant;
    public string guiFormat, guiUnits;
    public BasePAWGroup group;
    public UI_Control uiControlFlight, uiControlEditor;

    public BaseField(FieldInfo field, KSPField a)
    {
        this.field = field;
        name = field.Name;
        rawName = a.guiName ?? field.Name;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; isPersistant = a.isPersistant;
        guiFormat = a.guiFormat; guiUnits = a.guiUnits ?? "";
        group = new BasePAWGroup(a.groupName, a.groupDisplayName, a.groupStartCollapsed);
        foreach (UI_Control c in field.GetCustomAttributes(typeof(UI_Control), true))
        {
            if ((c.scene & UI_Scene.Flight) != 0) uiControlFlight = c;
            if ((c.scene & UI_Scene.Editor) != 0) uiControlEditor = c;
        }
    }

    // Names are shown localized, as the game's part menu shows them.
    public string guiName { get { return Localizer.Format(rawName); } set { rawName = value; } }
    public Type FieldType { get { return field.FieldType; } }
    public object GetValue(object host) { return field.GetValue(host); }
    public void SetValue(object value, object host) { field.SetValue(host, value); }

    // The value as the part menu prints it.
    public string Text(object host)
    {
        object v = GetValue(host);
        if (v is bool && uiControlFlight is UI_Toggle)
            return Localizer.Format((bool)v ? ((UI_Toggle)uiControlFlight).enabledText : ((UI_Toggle)uiControlFlight).disabledText);
        IFormattable f = v as IFormattable;
        string s = f != null && !string.IsNullOrEmpty(guiFormat) ? f.ToString(guiFormat, CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
        return s + guiUnits;
    }

    // Reads a config value into the field: numbers, flags, text, vectors and curves.
    public void Read(string text, object host)
    {
        Type t = field.FieldType;
        CultureInfo c = CultureInfo.InvariantCulture;
        object v;
        if (t == typeof(string)) v = text;
        else if (t == typeof(bool)) v = bool.Parse(text.Trim());
        else if (t == typeof(float)) v = float.Parse(text, c);
        else if (t == typeof(double)) v = double.Parse(text, c);
        else if (t == typeof(int)) v = int.Parse(text, c);
        else if (t == typeof(uint)) v = uint.Parse(text, c);
        else if (t == typeof(Vector3)) v = ConfigNode.ParseVector3(text);
        else if (t == typeof(Quaternion)) v = ConfigNode.ParseQuaternion(text);
        else if (t.IsEnum) v = Enum.Parse(t, text.Trim(), true);
        else return;
        // Reached only for the types listed above; any other type, such as Vector2 or Color,
        // returns before this with the field unchanged and no error in this stub, where the game's
        // reader parses those types too.
        field.SetValue(host, v);
    }
}

public class BaseFieldList : IEnumerable<BaseField>
{
    readonly List<BaseField> list = new List<BaseField>();
    public BaseFieldList(object host)
    {
        foreach (FieldInfo f in host.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            KSPField a = (KSPField)f.GetCustomAttributes(typeof(KSPField), true).FirstOrDefault();
            if (a != null && list.All(b => b.name != f.Name)) list.Add(new BaseField(f, a));
        }
    }
    public BaseField this[string name] { get { return list.FirstOrDefault(f => f.name == name); } }
    public BaseField this[int index] { get { return list[index]; } }
    public int Count { get { return list.Count; } }
    public IEnumerator<BaseField> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}

public delegate void BaseEventDelegate();
public delegate void BaseActionDelegate(KSPActionParam param);

public enum KSPActionType { Toggle, Activate, Deactivate }
public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.group = group; this.type = type; }
}

public class BaseEvent
{
    public readonly string name;
    string rawName;
    public bool guiActive, guiActiveEditor, guiActiveUnfocused, active;
    public float unfocusedRange;
    public BasePAWGroup group;
    public BaseEventDelegate onEvent { get; private set; }
    public BaseEvent(string name, BaseEventDelegate onEvent, KSPEvent a)
    {
        this.name = name;
        this.onEvent = onEvent;
        rawName = a.guiName ?? name;
        guiActive = a.guiActive; guiActiveEditor = a.guiActiveEditor; guiActiveUnfocused = a.guiActiveUnfocused;
        active = a.active; unfocusedRange = a.unfocusedRange;
        group = new BasePAWGroup(a.groupName, a.groupDisplayName, a.groupStartCollapsed);
    }
    public string guiName { get { return Localizer.Format(rawName); } set { rawName = value; } }
    public void Invoke() { onEvent(); }
}

public class BaseAction
{
    public readonly string name;
    string rawName;
    public BaseActionDelegate onEvent { get; private set; }
    public BaseAction(string name, BaseActionDelegate onEvent, string guiName) { this.name = name; this.onEvent = onEvent; rawName = guiName; }
    public string guiName { get { return Localizer.Format(rawName); } }
    public void Invoke(KSPActionParam param) { onEvent(param); }
}

// Methods are looked up from the most derived class down; an attributed method wins over one it hides.
static class Members
{
    internal static IEnumerable<KeyValuePair<MethodInfo, T>> Tagged<T>(object host) where T : Attribute
    {
        HashSet<string> seen = new HashSet<string>();
        for (Type t = host.GetType(); t != null; t = t.BaseType)
            foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                T a = (T)m.GetCustomAttributes(typeof(T), false).FirstOrDefault();
                if (a != null && seen.Add(m.Name)) yield return new KeyValuePair<MethodInfo, T>(m, a);
            }
    }
}

public class BaseEventList : IEnumerable<BaseEvent>
{
    readonly List<BaseEvent> list = new List<BaseEvent>();
    public BaseEventList(object host)
    {
        foreach (var m in Members.Tagged<KSPEvent>(host))
            list.Add(new BaseEvent(m.Key.Name, (BaseEventDelegate)Delegate.CreateDelegate(typeof(BaseEventDelegate), host, m.Key), m.Value));
    }
    public BaseEvent this[string name] { get { return list.FirstOrDefault(e => e.name == name); } }
    public bool Contains(string name) { return this[name] != null; }
    public int Count { get { return list.Count; } }
    public IEnumerator<BaseEvent> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}

public class BaseActionList : IEnumerable<BaseAction>
{
    readonly List<BaseAction> list = new List<BaseAction>();
    public BaseActionList(object host)
    {
        foreach (var m in Members.Tagged<KSPAction>(host))
            list.Add(new BaseAction(m.Key.Name, (BaseActionDelegate)Delegate.CreateDelegate(typeof(BaseActionDelegate), host, m.Key), m.Value.guiName));
    }
    public BaseAction this[string name] { get { return list.FirstOrDefault(a => a.name == name); } }
    public IEnumerator<BaseAction> GetEnumerator() { return list.GetEnumerator(); }
    IEnumerator IEnumerable.GetEnumerator() { return list.GetEnumerator(); }
}
