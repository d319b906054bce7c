/*
 * Rewrites #MSL_ keys in the MSL contract group and contract type configs to localized text once
 * patching is done. Translate is reached through the ModuleManager callback registered in Awake or
 * through ModuleManagerPostLoad. It builds one dictionary for the current language and one for
 * English, then walks each matching node recursively.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MSLAeroshell
{
    // Replaces the #MSL_ localization keys in the mod's contract configs with
    // the text of the current language (English where it has none) once the
    // configs are patched.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class MSLContractText : MonoBehaviour
    {
        void Awake()
        {
            // Translate must stay static and non-public, because Register looks the method up with
            // Static and NonPublic binding flags.
            MSLPostPatch.Register(typeof(MSLContractText), "Translate");
        }

        public static void ModuleManagerPostLoad()
        {
            Translate();
        }

        static void Translate()
        {
            // Without a game database there are no configs to rewrite, and nothing is logged.
            if (GameDatabase.Instance == null) return;
            Dictionary<string, string> text = Dictionary(KSP.Localization.Localizer.CurrentLanguage);
            Dictionary<string, string> english = Dictionary("en-us");
            int total = 0;
            foreach (string type in new string[] { "CONTRACT_GROUP", "CONTRACT_TYPE" })
                foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes(type))
                {
                    string name = node.GetValue("name");
                    // Only nodes whose name starts with MSL are touched; nodes without a name are
                    // skipped.
                    if (name != null && name.StartsWith("MSL")) total += Replace(node, text, english);
                }
            if (total > 0)
                Debug.Log("[MSLAeroshell] contract text: " + total + " values in " + KSP.Localization.Localizer.CurrentLanguage);
        }

        // One localization language as a dictionary: #MSL_... -> translated text.
        static Dictionary<string, string> Dictionary(string language)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            // An empty or null language gives an empty dictionary, so lookups then fall through to
            // English.
            if (string.IsNullOrEmpty(language)) return result;
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("Localization"))
            {
                ConfigNode lang = node.GetNode(language);
                if (lang == null) continue;
                foreach (ConfigNode.Value v in lang.values)
                    if (v.name.StartsWith("#MSL_")) result[v.name] = v.value;
            }
            return result;
        }

        static int Replace(ConfigNode node, Dictionary<string, string> text, Dictionary<string, string> english)
        {
            int count = 0;
            string replacement;
            foreach (ConfigNode.Value v in node.values)
                if (v.value != null && v.value.StartsWith("#MSL_"))
                    if (text.TryGetValue(v.value, out replacement) || english.TryGetValue(v.value, out replacement))
                    { v.value = replacement; count++; }
            // Nested nodes are searched too, and their replacements are added to the count.
            foreach (ConfigNode child in node.nodes) count += Replace(child, text, english);
            return count;
        }
    }
}
