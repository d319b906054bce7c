/*
 * Caches localised strings by key and converts localisation patterns with <<n>> placeholders into
 * .NET composite format strings. Both methods share one dictionary, and pattern entries are stored
 * under a "pattern:" prefix so they never collide with plain lookups of the same key.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using KSP.Localization;

namespace MSL.Localization
{
    // Cached localised strings, and localisation patterns turned into format strings.
    internal static class Text
    {
        private static readonly Dictionary<string, string> cache =
            new Dictionary<string, string>();

        internal static string Get(string key)
        {
            string text;
            if (!cache.TryGetValue(key, out text))
            {
                text = Localizer.Format(key);
                cache.Add(key, text);
            }
            return text;
        }

        // The text with <<n>> placeholders turned into {n-1} format items.
        internal static string Pattern(string key)
        {
            string pattern;
            if (!cache.TryGetValue("pattern:" + key, out pattern))
            {
                string format;
                // A tag with no localised text falls back to the key itself as the pattern.
                if (!Localizer.TryGetStringByTag(key, out format))
                    format = key;
                // Placeholders are one-based and become zero-based, keeping any format suffix:
                // "<<1>> of <<2:N0>>" becomes "{0} of {1:N0}".
                pattern = System.Text.RegularExpressions.Regex.Replace(
                       format, @"<<(\d+)(:[^>]+)?>>", m => "{" + (int.Parse(m.Groups[1].Value) - 1) + m.Groups[2].Value + "}"
                );
                cache.Add("pattern:" + key, pattern);
            }
            return pattern;
        }
    }
}

internal static class MSLVersion
{
    public const string Text = "1.0.1";
}
