/*
 * Stores a short cleaned text in a persistent field, edited through a popup in the editor, and in
 * flight draws it on the canopy as a bit pattern. Rings splits the text into at most rings lines
 * of ringChars characters. Bit maps a gore and a panel to one bit of those lines. Apply moves each
 * canopy triangle's U coordinates by whole texture columns to the colour that bit needs. Apply
 * runs once from OnStart and again after every SetMessage, each time starting from the stored
 * original UVs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MSL.Localization;
using UnityEngine;

namespace MSLAeroshell
{
    // Lets the parachute message be set in the editor and, in flight, encodes
    // it on the canopy by moving the UVs of its panels between the orange,
    // white and split columns of the texture.
    public class ModuleMSLParachuteMessage : PartModule
    {
        /// <summary>
        /// Serves as both the editor control lock id and the popup dialog's name.
        /// </summary>
        const string LockId = "MSLParachuteMessage";

        [KSPField] public string canopyName = "MSL_DGB_canopy";

        // Texture columns.
        [KSPField] public int columns = 16;
        /// <summary>
        /// Left unset, so it is zero and the white disk column is texture column 0.
        /// </summary>
        [KSPField] public int diskWhite;
        [KSPField] public int diskOrange = 7;
        [KSPField] public int splitOrangeWhite = 8;
        [KSPField] public int splitWhiteOrange = 9;
        [KSPField] public int bandWhite = 2;
        [KSPField] public int bandOrange = 6;
        /// <summary>
        /// Apply multiplies a triangle's mean V by vTile and divides by panel to get the panel
        /// index; with the defaults a mean V of 0.6 gives 1.44 tiled units, which is panel 1.
        /// </summary>
        [KSPField] public float vTile = 2.4f;
        [KSPField] public float panel = 1.2f;
        // Height of the sloped seam between two panels, in tiled V units.
        [KSPField] public float slant = 0.45f;
        [KSPField] public int gores = 80;

        // firstPanel is zero-based; ringPanels is the number of panels per ring.
        [KSPField] public int firstPanel = 1;
        /// <summary>
        /// With these defaults disk panels 1, 2 and 3 carry rings 2, 1 and 0, and Bit returns -1
        /// for panel 0 and for panels 4 and up.
        /// </summary>
        [KSPField] public int ringPanels = 1;
        [KSPField] public int diskRings = 3;
        [KSPField] public int rings = 4;
        [KSPField] public int ringChars = 8;

        [KSPField(isPersistant = true)] public string message = "";
        [KSPField(guiActiveEditor = true, guiName = "#MSL_Aeroshell_UI_Parachute_message",
                  groupName = "mslChute", groupDisplayName = "#MSL_Aeroshell_UI_grp_Parachute")]
        public string messageDisplay = "";
        MeshFilter[] filters;
        /// <summary>
        /// Copies made by reading MeshFilter.mesh on first use, kept parallel to filters and
        /// destroyed in OnDestroy.
        /// </summary>
        Mesh[] instances;
        Vector2[][] originalUv;
        /// <summary>
        /// Non-null while a popup is open; SetMessageEvent uses it to refuse a second popup.
        /// </summary>
        PopupDialog dialog;

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            UpdateDisplay();
            if (!HighLogic.LoadedSceneIsFlight) return;

            Transform canopy = part.FindModelTransform(canopyName);
            if (canopy == null) return;
            filters = canopy.GetComponentsInChildren<MeshFilter>(true);
            instances = new Mesh[filters.Length];
            originalUv = new Vector2[filters.Length][];
            Apply();
        }

        [KSPEvent(guiActiveEditor = true, guiName = "#MSL_Aeroshell_UI_Set_parachute_message",
                  groupName = "mslChute", groupDisplayName = "#MSL_Aeroshell_UI_grp_Parachute")]
        public void SetMessageEvent()
        {
            if (dialog != null) return;
            // Typing only updates this local copy; message changes when Apply is pressed, and
            // Cancel leaves it as it was.
            string draft = message;
            InputLockManager.SetControlLock(ControlTypes.EDITOR_UI, LockId);
            // The input accepts rings * (ringChars + 1) characters, 36 with the defaults, which is
            // four full rings plus one separator each.
            dialog = PopupDialog.SpawnPopupDialog(
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new MultiOptionDialog(LockId, Text.Get("#MSL_Aeroshell_UI_Parachute_message_help"),
                    Text.Get("#MSL_Aeroshell_UI_Parachute_message"), HighLogic.UISkin, 380f,
                    new DialogGUIBase[]
                    { new DialogGUITextInput(message, false, rings * (ringChars + 1),
                          s => { draft = s; return s; }, 30f),
                      new DialogGUIHorizontalLayout(
                          new DialogGUIButton(Text.Get("#MSL_Aeroshell_UI_Apply"),
                              () => { SetMessage(draft); CloseDialog(); }, true),
                          new DialogGUIButton(Text.Get("#MSL_Aeroshell_UI_Clear"),
                              () => { SetMessage(""); CloseDialog(); }, true),
                          new DialogGUIButton(Text.Get("#MSL_Aeroshell_UI_Cancel"),
                              CloseDialog, true)) }),
                false, HighLogic.UISkin, true, "");
        }

        void CloseDialog()
        {
            dialog = null;
            InputLockManager.RemoveControlLock(LockId);
        }

        // Covers dismissal by the popup's own close icon.
        void Update()
        {
            // Unity's null comparison also reads true once the popup object is destroyed, so a
            // lock left by a popup closed without CloseDialog is released on the next frame.
            if (dialog == null && InputLockManager.GetControlLock(LockId) != 0)
                InputLockManager.RemoveControlLock(LockId);
        }

        void SetMessage(string text)
        {
            // Cleaning before storing keeps braces and '//' out of the persisted value.
            message = Clean(text);
            UpdateDisplay();
            Apply();
        }

        void UpdateDisplay()
        {
            List<string> r = Rings(message);
            messageDisplay = r.Count == 0 ? Text.Get("#MSL_Aeroshell_UI_Parachute_message_none")
                                          : string.Join(" | ", r.ToArray());
        }

        // Braces become parentheses, characters outside printable ASCII
        // become '?', and repeated slashes collapse into one.
        static string Clean(string text)
        {
            var b = new StringBuilder();
            string s = (text ?? "").Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '}') c = ')';
                else if (c == '{') c = '(';
                else if (c < 32 || c > 126) c = '?';
                // Compares with the last appended character, so '///' collapses to '/' while
                // single slashes stay.
                if (c == '/' && b.Length > 0 && b[b.Length - 1] == '/') continue;
                b.Append(c);
            }
            return b.ToString();
        }

        // '|' divides the text into rings; without it, words are wrapped to
        // ringChars characters per ring.
        List<string> Rings(string text)
        {
            var r = new List<string>();
            text = Clean(text);
            if (text.Length == 0) return r;
            if (text.IndexOf('|') >= 0)
            {
                // Explicit rings keep empty entries, so 'A||B' gives three rings with a blank
                // middle one, which Bit draws as all white.
                foreach (string ring in text.Split('|')) r.Add(ring.Trim());
            }
            else
            {
                string line = "";
                foreach (string word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string fragment = word;
                    // A word longer than a ring flushes the current line and is cut into
                    // full-width pieces, so 'CURIOSITY ROVER' gives 'CURIOSIT', then 'Y ROVER'.
                    while (fragment.Length > ringChars)
                    {
                        if (line.Length > 0) { r.Add(line); line = ""; }
                        r.Add(fragment.Substring(0, ringChars));
                        fragment = fragment.Substring(ringChars);
                    }
                    if (fragment.Length == 0) continue;
                    if (line.Length == 0) line = fragment;
                    else if (line.Length + 1 + fragment.Length <= ringChars) line += " " + fragment;
                    else { r.Add(line); line = fragment; }
                }
                if (line.Length > 0) r.Add(line);
            }
            // Extra rings are dropped and every ring is cut to ringChars, which matters for the
            // '|' path because it does no wrapping.
            if (r.Count > rings) r.RemoveRange(rings, r.Count - rings);
            for (int i = 0; i < r.Count; i++)
                if (r[i].Length > ringChars) r[i] = r[i].Substring(0, ringChars);
            return r;
        }

        // One bit per gore: seven bits of a ring character span ten gores.
        // Returns -1 for panels outside the disk.
        int Bit(List<string> r, int gore, int p)
        {
            // p is a panel index, and -1 selects the top band, which reads ring diskRings, the one
            // after the disk rings.
            int ring;
            if (p < 0) ring = diskRings;                        // top band
            else if (p >= firstPanel && p < firstPanel + diskRings * ringPanels)
                ring = diskRings - 1 - (p - firstPanel) / ringPanels;
            else return -1;
            if (ring >= r.Count) return 0;
            // Each character owns ten gores: the first seven carry its 7-bit code, most
            // significant bit first, and the last three stay white. 'A' (65, binary 1000001) makes
            // gores 0 and 6 of its block orange.
            int c = gore / 10, m = gore % 10;
            if (c >= r[ring].Length || m >= 7) return 0;
            return (r[ring][c] >> (6 - m)) & 1;
        }

        // Orange is one and white is zero.
        int DiskColumn(int below, int above)
        {
            if (below == 1)
            {
                if (above == 1) return diskOrange;
                return splitOrangeWhite;
            }
            if (above == 1) return splitWhiteOrange;
            return diskWhite;
        }

        void Apply()
        {
            if (filters == null) return;
            List<string> r = Rings(message);
            for (int mesh = 0; mesh < filters.Length; mesh++)
            {
                if (filters[mesh] == null) continue;
                if (instances[mesh] == null)
                {
                    // With no text, a mesh that was never copied stays shared and untouched, while
                    // one copied earlier gets its original UVs back below.
                    if (r.Count == 0) continue;
                    instances[mesh] = filters[mesh].mesh;
                    originalUv[mesh] = instances[mesh].uv;
                }
                Vector2[] o = originalUv[mesh];
                // Every pass clones the original UVs, so changing or clearing the text never
                // stacks shifts.
                Vector2[] uv = (Vector2[])o.Clone();
                if (r.Count > 0)
                {
                    Vector3[] v = instances[mesh].vertices;
                    int[] tri = instances[mesh].triangles;
                    for (int i = 0; i < tri.Length; i += 3)
                    {
                        int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                        // The mean U picks the texture column; with 16 columns a mean U of 0.47
                        // gives column 7, the orange disk column.
                        int column = (int)(((o[a].x + o[b].x + o[c].x) / 3f) * columns);
                        bool band = column == bandWhite || column == bandOrange;
                        bool disk = column == diskWhite || column == diskOrange
                                 || column == splitOrangeWhite || column == splitWhiteOrange;
                        if (!band && !disk) continue;
                        float px = (v[a].x + v[b].x + v[c].x) / 3f;
                        float py = (v[a].y + v[b].y + v[c].y) / 3f;
                        float vp = (o[a].y + o[b].y + o[c].y) / 3f * vTile;
                        // Atan2 gives -pi to pi, and the double modulo wraps negative sectors, so
                        // -0.01 rad gives sector -1 and therefore gore 79.
                        int gore = (Mathf.FloorToInt(Mathf.Atan2(py, px) / (2 * Mathf.PI / gores))
                                    % gores + gores) % gores;
                        int t = Mathf.FloorToInt(vp / panel);
                        int col;
                        if (band) col = Bit(r, gore, -1) == 1 ? bandOrange : bandWhite;
                        else if (t >= 1 && vp - t * panel < slant)
                        {
                            // This is the seam strip within slant of panel t's lower edge. For vp
                            // 2.5 and panel 1.2, t is 2 and 2.5 - 2.4 = 0.1 < 0.45, so panel 1
                            // sets the lower colour and panel 2 the upper.
                            int below = Bit(r, gore, t - 1);
                            int above = Bit(r, gore, t);
                            if (below < 0 && above < 0) continue;
                            // A side outside the disk keeps the colour that this split or solid
                            // column already shows on that side.
                            if (below < 0) below = (column == diskOrange || column == splitOrangeWhite) ? 1 : 0;
                            if (above < 0) above = (column == diskOrange || column == splitWhiteOrange) ? 1 : 0;
                            col = DiskColumn(below, above);
                        }
                        else
                        {
                            int level = Bit(r, gore, t);
                            if (level < 0) continue;
                            col = DiskColumn(level, level);
                        }
                        // Moving from white column 0 to orange column 7 adds 7/16 = 0.4375 to each
                        // vertex's U; V is untouched.
                        float delta = (col - column) / (float)columns;
                        uv[a].x = o[a].x + delta;
                        uv[b].x = o[b].x + delta;
                        uv[c].x = o[c].x + delta;
                    }
                }
                instances[mesh].uv = uv;
            }
        }

        void OnDestroy()
        {
            // Dismissing the popup along with the part also releases the editor lock, and the mesh
            // copies made by Apply are destroyed with the module.
            if (dialog != null) { dialog.Dismiss(); CloseDialog(); }
            if (instances != null)
                foreach (Mesh m in instances) if (m != null) Destroy(m);
        }
    }
}
