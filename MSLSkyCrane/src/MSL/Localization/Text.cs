/*
 * Looks up localized strings through KSP's Localizer and caches each result by key, so a repeated
 * lookup is a single dictionary read.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using KSP.Localization;

namespace MSL.Localization
{
    internal static class Text
    {
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        internal static string Get(string key)
        {
            string value;
            if (!cache.TryGetValue(key, out value))
            {
                value = Localizer.Format(key);
                cache.Add(key, value);
            }
            return value;
        }

        internal static string Pattern(string key)
        {
            string value;
            // The prefix keeps a converted pattern from sharing a cache entry with Get's plain
            // result for the same key.
            if (!cache.TryGetValue("pattern:" + key, out value))
            {
                string text;
                if (!Localizer.TryGetStringByTag(key, out text)) text = key;
                // Turns 1-based <<n>> placeholders into 0-based composite-format holes and keeps
                // any format suffix, so "<<1>> of <<2:N0>>" becomes "{0} of {1:N0}".
                value = Regex.Replace(text, @"<<(\d+)(:[^>]+)?>>",
                    m => "{" + (int.Parse(m.Groups[1].Value) - 1) + m.Groups[2].Value + "}");
                cache.Add("pattern:" + key, value);
            }
            return value;
        }
    }
}
