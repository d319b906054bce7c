// Stand-in for the game's popup dialogs and toolbar: plain records of what was shown, with the buttons,
// text inputs and toolbar buttons the host can press or type into.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DialogGUIBase
{
    public readonly List<DialogGUIBase> children = new List<DialogGUIBase>();
    internal IEnumerable<DialogGUIBase> All() { yield return this; foreach (DialogGUIBase c in children) foreach (DialogGUIBase d in c.All()) yield return d; }
}
public class DialogGUIButton : DialogGUIBase
{
    public string OptionText;
    public Callback onOptionSelected;
    public bool DismissOnSelect;
    public DialogGUIButton(string optionText, Callback onSelected, bool dismissOnSelect) { OptionText = optionText; onOptionSelected = onSelected; DismissOnSelect = dismissOnSelect; }
}
public class DialogGUITextInput : DialogGUIBase
{
    public string text;
    public readonly Func<string, string> textSetFunc;
    public DialogGUITextInput(string txt, bool multiline, int characterLimit, Func<string, string> textSetFunc, float height)
    {
        text = txt;
        this.textSetFunc = s => textSetFunc(s.Length > characterLimit ? s.Substring(0, characterLimit) : s);
    }
}
public class DialogGUIHorizontalLayout : DialogGUIBase
{
    public DialogGUIHorizontalLayout(params DialogGUIBase[] options) { children.AddRange(options); }
}
public class MultiOptionDialog
{
    public string name, message, title;
    public DialogGUIBase[] Options;
    public MultiOptionDialog(string name, string msg, string windowTitle, UISkinDef skin, float rectWidth, params DialogGUIBase[] options)
    {
        this.name = name; message = msg; title = windowTitle; Options = options;
    }
}

public class PopupDialog : MonoBehaviour
{
    // The popups on screen, oldest first.
    public static readonly List<PopupDialog> Open = new List<PopupDialog>();
    public MultiOptionDialog dialog;

    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message, string buttonMessage, bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        return SpawnPopupDialog(anchorMin, anchorMax, new MultiOptionDialog(dialogName, message, title, skin, 300f, new DialogGUIButton(buttonMessage, () => { }, true)), persistAcrossScenes, skin, isModal, titleExtra);
    }
    /// <summary>
    /// This stub draws nothing and only records the dialog in Open; the anchors, skin and isModal
    /// have no effect, where the game builds and shows a window from them.
    /// </summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog, bool persistAcrossScenes, UISkinDef skin, bool isModal = true, string titleExtra = "")
    {
        PopupDialog p = new GameObject(dialog.name).AddComponent<PopupDialog>();
        p.dialog = dialog;
        Open.Add(p);
        return p;
    }
    public void Dismiss() { Open.Remove(this); Destroy(gameObject); }

    IEnumerable<DialogGUIBase> Controls { get { return dialog.Options.SelectMany(o => o.All()); } }
    public string Text
    {
        get
        {
            return "[" + dialog.title + "] " + dialog.message + " " + string.Join(" ", Controls.Select(c =>
                c is DialogGUIButton ? "[" + ((DialogGUIButton)c).OptionText + "]" : c is DialogGUITextInput ? "<" + ((DialogGUITextInput)c).text + ">" : "").Where(s => s != "").ToArray());
        }
    }
    // The host presses the button with this text; false when there is none.
    public bool Click(string text)
    {
        DialogGUIButton b = Controls.OfType<DialogGUIButton>().FirstOrDefault(c => c.OptionText == text);
        if (b == null) return false;
        b.onOptionSelected();
        if (b.DismissOnSelect) Dismiss();
        return true;
    }
    // The host types into the text input.
    public bool Type(string text)
    {
        DialogGUITextInput t = Controls.OfType<DialogGUITextInput>().FirstOrDefault();
        if (t == null) return false;
        t.text = t.textSetFunc(text);
        return true;
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        public bool IsOn { get; private set; }
        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall && onTrue != null) onTrue(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall && onFalse != null) onFalse(); }
        // The host's click toggles the button.
        public void Click() { if (IsOn) SetFalse(); else SetTrue(); }
    }

    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, FLIGHT = 4, MAPVIEW = 64 }
        public static ApplicationLauncher Instance;
        public static bool Ready;
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // The hover and enable callbacks, visibleInScenes and texture are kept nowhere in this
            // stub, whereas the game's toolbar shows the button with that texture only in the
            // given scenes.
            ApplicationLauncherButton b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse };
            buttons.Add(b);
            return b;
        }
        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }
}
