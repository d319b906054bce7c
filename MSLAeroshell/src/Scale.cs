using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace MSLAeroshell
{
    // Scales the mod's parts to fit the player's home world.
    //
    // The parts are made at 0.625, the stock 600 km home world's size. The
    // factor used is
    //     scale = 0.625 * (R / 600 000) ^ (log 1.6 / log 10.618333)
    // clamped to 0.625 .. 1 and rounded to three decimals, so an Earth-sized
    // home world of 6371 km gets full size. MSL_Scale.cfg can force a scale;
    // under Real Solar System the parts stay 1:1. MSL_SCALE_TABLE lists, per
    // part, the values to rescale and the power of the factor each follows.
    //
    // The shipped craft files get scaled copies for scales between the stock
    // size and full size.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class MSLScale : MonoBehaviour
    {
        // Stock home world radius and scale of the parts.
        const double StockRadius = 600000;
        const double EarthRadius = 6371000;
        const double StockScale = 0.625;
        internal static double Scale;
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Set on the first call so the part values are multiplied only once, whichever of the two
        /// entry points runs first.
        /// </summary>
        static bool done;

        void Awake()
        {
            MSLPostPatch.Register(typeof(MSLScale), "Apply");
        }

        // Scales the part configs once, from the post-patch callback or the
        // post-load call, whichever comes first.
        static void Apply()
        {
            if (done || GameDatabase.Instance == null) return;
            // Set before Rescale so that a failing rescale is not retried from the other entry
            // point.
            done = true;
            try
            {
                Rescale();
            }
            catch (Exception e)
            {
                Debug.LogError("[MSLAeroshell] scale: " + e);
            }
        }

        public static void ModuleManagerPostLoad()
        {
            Apply();
        }

        static bool Loaded(string assembly)
        {
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a.name == assembly) return true;
            return false;
        }

        static void Rescale()
        {
            // Under Real Solar System the parts are used at full size.
            if (Loaded("RealSolarSystem"))
            {
                // Scale = 1 also makes WriteCraft delete any scaled craft copies.
                Scale = 1;
                Debug.Log("[MSLAeroshell] scale: RealSolarSystem, parts 1:1");
                return;
            }

            ConfigNode table = null;
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("MSL_SCALE_TABLE"))
                table = n;
            if (table == null)
            {
                Debug.LogWarning("[MSLAeroshell] scale: no MSL_SCALE_TABLE, parts left at stock scale");
                Scale = StockScale;
                return;
            }
            // The scale the part configs are authored at, 0.625 unless the table says otherwise.
            double from = Num(table.GetValue("stockScale"), StockScale);
            string description;
            double to = Target(out description);
            Scale = to;
            Debug.Log("[MSLAeroshell] scale: " + description + " -> MSL parts at " + to.ToString("0.###", C) + " x");
            // A target equal to the authored scale, within 0.0001, leaves every value as it is.
            if (Math.Abs(to - from) < 0.0001) return;

            // partName -> PART config, for the name keys.
            Dictionary<string, ConfigNode> parts = new Dictionary<string, ConfigNode>();
            foreach (ConfigNode p in GameDatabase.Instance.GetConfigNodes("PART"))
            {
                string name = p.GetValue("name");
                // Dots become underscores, so table entries must name MSL.Backshell as
                // MSL_Backshell. With duplicate names, the last PART read wins.
                if (name != null) parts[name.Replace('.', '_')] = p;
            }

            int values = 0;
            foreach (ConfigNode target in table.GetNodes("PART"))
            {
                ConfigNode part;
                if (!parts.TryGetValue(target.GetValue("name") ?? "", out part)) continue;
                double from0 = Num(part.GetValue("rescaleFactor"), 1);
                // A part whose rescaleFactor differs from the table's stockScale is skipped. A
                // missing rescaleFactor counts as 1.
                if (Math.Abs(from0 - from) > 0.0001) continue; // file set changed its scale: leave it
                double ratio = to / from0;
                foreach (string value in target.GetValues("scale"))
                {
                    int comma = value.LastIndexOf(',');
                    if (comma < 0) continue;
                    double exponent = Num(value.Substring(comma + 1), double.NaN);
                    if (double.IsNaN(exponent)) continue;
                    // Each entry is "path, exponent", split at the last comma. From 0.625 to 0.75
                    // the ratio is 1.2, so exponent 1 gives ×1.2 and exponent 2 gives ×1.44.
                    values += Walk(part, value.Substring(0, comma).Trim().Split('/'), 0, Math.Pow(ratio, exponent));
                }
            }
            Debug.Log("[MSLAeroshell] scale: " + values + " values rescaled from " + from.ToString("0.###", C) + " x");
        }

        // The scale forced in MSL_Scale.cfg, otherwise the one derived from the
        // home world's radius (see above).
        static double Target(out string how)
        {
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("MSL_SCALE"))
            {
                // A missing value becomes "auto", which fails to parse, so the radius-derived
                // scale is used.
                string text = (node.GetValue("scale") ?? "auto").Trim();
                double forced = Num(text, double.NaN);
                // The first MSL_SCALE node with a number in (0.1, 2] wins. Out-of-range values are
                // ignored, not clamped.
                if (double.IsNaN(forced) || forced <= 0.1 || forced > 2) continue;
                how = "MSL_Scale.cfg scale = " + text;
                return forced;
            }

            double radius = HomeRadius(out how);
            // The exponent is about 0.199, and 10.618333 is 6371/600. So 600 km gives 0.625, 6371
            // km gives 1, and 1500 km gives 0.625 × 2.5^0.199 ≈ 0.75.
            double scale = StockScale * Math.Pow(radius / StockRadius, Math.Log(1.6) / Math.Log(10.618333333333334));
            // Worlds smaller than stock stay at 0.625 and worlds larger than Earth stay at 1.
            scale = Math.Round(Math.Max(StockScale, Math.Min(1, scale)), 3);
            return scale;
        }

        // The home world's radius in metres (how gets the source): the
        // Kopernicus home world, else its Kerbin body, else the stock radius
        // times the Sigma Dimensions Resize.
        static double HomeRadius(out string how)
        {
            // NaN marks a body that was not found. A home world without a parsable radius also
            // stays NaN and falls back to Kerbin.
            double home = double.NaN;
            double kerbin = double.NaN;
            string homeName = null;
            foreach (ConfigNode system in GameDatabase.Instance.GetConfigNodes("Kopernicus"))
                foreach (ConfigNode body in system.GetNodes("Body"))
                {
                    ConfigNode props = body.GetNode("Properties");
                    double radius = props != null ? Num(props.GetValue("radius"), double.NaN) : double.NaN;
                    string name = body.GetValue("cbNameLater") ?? body.GetValue("name");
                    // A body flagged isHomeWorld beats Kerbin, and the last flagged body wins.
                    // Only the first Kerbin body is kept.
                    if (props != null && string.Equals(props.GetValue("isHomeWorld"), "true", StringComparison.OrdinalIgnoreCase))
                    { home = radius; homeName = name; }
                    else if (body.GetValue("name") == "Kerbin" && double.IsNaN(kerbin))
                    { kerbin = radius; if (homeName == null) homeName = name; }
                }
            if (double.IsNaN(home)) home = kerbin;
            if (double.IsNaN(home))
            {
                double resize = 1;
                foreach (ConfigNode src in GameDatabase.Instance.GetConfigNodes("SigmaDimensions"))
                    resize = Num(src.GetValue("Resize"), 1);
                home = StockRadius * resize;
                how = resize != 1 ? "Sigma Dimensions Resize " + resize.ToString("0.###", C) : "stock home world";
            }
            else how = "home world " + (homeName ?? "?");
            how += " radius " + (home / 1000).ToString("0", C) + " km";
            return home;
        }

        // Follows a path of node names (Node, Node[name] or Node[prefix*]) down
        // to a value name and multiplies every matching value by f.
        static int Walk(ConfigNode node, string[] path, int i, double f)
        {
            string name = path[i];
            bool last = i == path.Length - 1;
            if (last)
            {
                int count = 0;
                foreach (ConfigNode.Value value in node.values)
                    if (value.name == name)
                    {
                        // A value with any non-numeric element is left unchanged and not counted.
                        string scaled = Multiply(value.value, f);
                        if (scaled != null)
                        {
                            value.value = scaled;
                            count++;
                        }
                    }
                return count;
            }
            int ob = name.IndexOf('[');
            string target = ob < 0 ? name : name.Substring(0, ob);
            // Without brackets every child of that name matches. "Node[abc]" gives spec abc, which
            // assumes the ']' is the last character.
            string spec = ob < 0 ? "*" : name.Substring(ob + 1, name.Length - ob - 2);
            int total = 0;
            foreach (ConfigNode child in node.nodes)
            {
                if (child.name != target) continue;
                string id = child.GetValue("name") ?? "";
                bool all = spec == "*";
                bool match = all || (spec.EndsWith("*")
                    ? id.StartsWith(spec.Substring(0, spec.Length - 1))
                    : id == spec);
                if (match) total += Walk(child, path, i + 1, f);
            }
            return total;
        }

        // Multiplies each comma-separated element of a vector value.
        static string Multiply(string text, double f)
        {
            string[] numbers = text.Split(',');
            for (int i = 0; i < numbers.Length; i++)
            {
                double value;
                if (!double.TryParse(numbers[i].Trim(), NumberStyles.Float, C, out value)) return null;
                // Nine decimals in the invariant culture, so 0.5 × 1.6 is written as "0.8". Vector
                // elements are rejoined with ", ".
                numbers[i] = (value * f).ToString("0.#########", C);
            }
            return string.Join(", ", numbers);
        }

        // The fallback for a missing or unparsable field.
        static double Num(string s, double fallback)
        {
            double result;
            // Invariant culture keeps "0.625" from being misread under decimal-comma locales.
            return s != null && double.TryParse(s.Trim(), NumberStyles.Float, C, out result) ? result : fallback;
        }

        // The craft files in Ships/VAB that get a scaled copy <name>_Scaled.craft.
        static readonly string[] Crafts = new string[] { "MSL_Guided_Entry", "MSL_Curiosity_2012" };

        // Craft file lines that the scale changes: part and attachment
        // positions, attach node offsets, the ship name and the size.
        static readonly Regex Pos = new Regex(@"^(\s*)(pos|attPos|attPos0) = (.+)$");
        /// <summary>
        /// Only the three '|'-separated numbers at the end of the line are scaled. The text before
        /// them is kept.
        /// </summary>
        static readonly Regex AttN = new Regex(@"^(\s*attN = [^,]+,.+_\d+_)([-\d.eE]+)\|([-\d.eE]+)\|([-\d.eE]+)$");
        static readonly Regex Ship = new Regex(@"^(ship = )(.+)$");
        static readonly Regex Size = new Regex(@"^(size = )(.+)$");

        // Writes the scaled copies for a scale between the stock size and full
        // size, and removes them otherwise.
        internal static void WriteCraft()
        {
            string dir = Path.Combine(KSPUtil.ApplicationRootPath, "Ships/VAB");
            // Scale is still 0 if Apply never ran. In that case, as at exactly 0.625 or 1, the
            // copies are deleted.
            bool scaled = Scale > 0 && Math.Abs(Scale - StockScale) > 0.0001 && Math.Abs(Scale - 1) > 0.0001;
            foreach (string craft in Crafts)
            {
                string source = Path.Combine(dir, craft + ".craft");
                string file = Path.Combine(dir, craft + "_Scaled.craft");
                try
                {
                    if (!scaled)
                    {
                        if (File.Exists(file)) File.Delete(file);
                        continue; // the shipped file is used
                    }
                    // Without a shipped source file, no copy is written and an existing copy is
                    // kept.
                    if (!File.Exists(source)) continue;
                    // Overwritten on every main menu entry. The ship name gets a tag such as "
                    // (0.75x)".
                    File.WriteAllText(file, ScaleCraft(File.ReadAllText(source), Scale / StockScale, " (" + Scale.ToString("0.###", C) + "x)"));
                    Debug.Log("[MSLAeroshell] scale: wrote " + file);
                }
                catch (Exception e)
                {
                    // A failure on one craft is logged and the other crafts are still processed.
                    Debug.LogWarning("[MSLAeroshell] scale: craft " + craft + ": " + e.Message);
                }
            }
        }

        // Scales the part positions about the first part's position, the
        // attachment offsets, attach node offsets and size lines of a craft
        // file and tags the ship name. Returns the scaled text.
        static string ScaleCraft(string text, double s, string suffix)
        {
            // Lines are rejoined with "\n", so the written copy always has LF line endings.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            double[] root = null; // first pos in the file, the anchor
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                Match m = Pos.Match(line);
                if (m.Success)
                {
                    double[] v = Vec(m.Groups[3].Value);
                    if (v != null)
                    {
                        if (m.Groups[2].Value == "pos")
                        {
                            // The first pos stays fixed and later parts move away from it as the
                            // parts grow. With root (0,10,0), a part at (0,12,0) and s = 1.2 (0.75 /
                            // 0.625), the part goes to (0,12.4,0).
                            if (root == null) root = (double[])v.Clone();
                            for (int j = 0; j < v.Length && j < root.Length; j++)
                                v[j] = root[j] + (v[j] - root[j]) * s;
                        }
                        else // attPos, attPos0: attachment-local, no root anchor
                            for (int j = 0; j < v.Length; j++) v[j] *= s;
                        line = m.Groups[1].Value + m.Groups[2].Value + " = " + Join(v, "0.000000", ",");
                    }
                }
                // Each pattern is tried in turn on the already-rewritten line.
                m = AttN.Match(line);
                if (m.Success)
                    line = m.Groups[1].Value + Join(new double[] {
                        Num(m.Groups[2].Value, 0) * s, Num(m.Groups[3].Value, 0) * s, Num(m.Groups[4].Value, 0) * s },
                        "0.0000000000", "|");
                m = Ship.Match(line);
                if (m.Success)
                    line = m.Groups[1].Value + m.Groups[2].Value + suffix;
                m = Size.Match(line);
                if (m.Success)
                {
                    double[] v = Vec(m.Groups[2].Value);
                    if (v != null)
                    {
                        for (int j = 0; j < v.Length; j++) v[j] *= s;
                        line = m.Groups[1].Value + Join(v, "0.#########", ",");
                    }
                }
                lines[i] = line;
            }
            return string.Join("\n", lines);
        }

        static double[] Vec(string text)
        {
            string[] parts = text.Split(',');
            double[] v = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                v[i] = Num(parts[i], double.NaN);
                // One non-numeric element makes the whole line stay as it was.
                if (double.IsNaN(v[i])) return null;
            }
            return v;
        }

        static string Join(double[] v, string format, string sep)
        {
            string[] s = new string[v.Length];
            for (int i = 0; i < v.Length; i++) s[i] = v[i].ToString(format, C);
            return string.Join(sep, s);
        }
    }

    // Writes the scaled craft files at every main menu entry.
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class MSLScaleCraft : MonoBehaviour
    {
        /// <summary>
        /// Registered with once = false, so the copies are rewritten on every main menu entry.
        /// </summary>
        void Start()
        {
            MSLScale.WriteCraft();
        }
    }
}
