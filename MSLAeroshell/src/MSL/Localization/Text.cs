/*
 * Text caches localized strings by key. Its Pattern method turns KSP's 1-based <<n>> placeholders
 * into 0-based {n-1} composite-format items. Those results are stored under a "pattern:" prefix so
 * both kinds share one dictionary. Modules finds a part module by its moduleName and looks for
 * parachute modules on a part or its direct children.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using KSP.Localization;
using UnityEngine;

namespace MSL.Localization
{
    // Cache KSP.Localization results.
    internal static class Text
    {
        /// <summary>
        /// Entries are never removed, so a string is localized only once per key.
        /// </summary>
        static readonly Dictionary<string, string> cache=new Dictionary<string,string>();
        internal static string Get(string key)
        {
            if(cache.TryGetValue(key,out string s))return s; s=Localizer.Format(key); cache.Add(key,s); return s;
        }
        /// <summary>
        /// Keeps any format suffix: "&lt;&lt;2:N0&gt;&gt;" becomes "{1:N0}" and "&lt;&lt;1&gt;&gt;"
        /// becomes "{0}".
        /// </summary>
        static MatchEvaluator indexed = delegate(Match m) { return "{"+(int.Parse(m.Groups[1].Value)-1)+m.Groups[2].Value+"}"; };
        internal static string Pattern(string key)
        {
            string cacheKey="pattern:"+key; if(cache.TryGetValue(cacheKey,out string s))return s;
            // If no tag exists, the key itself is used as the pattern text.
            string tag; if(!Localizer.TryGetStringByTag(key,out tag)) tag=key;
            s=Regex.Replace(tag, @"<<(\d+)(:[^>]+)?>>", indexed); cache.Add(cacheKey,s); return s;
        }
    }
}

namespace MSL
{
    // Looks up a part's modules by moduleName.
    internal static class Modules
    {
        internal static PartModule Named(Part part, string name)
        {
            if(part==null||string.IsNullOrEmpty(name))return null;
            PartModuleList m=part.Modules;
            // Null entries are skipped, and the first matching module is returned.
            for(int i=0;i<m.Count;i++)if(m[i]!=null&&m[i].moduleName==name)return m[i];
            return null;
        }
        // Returns the part itself or a direct child that carries a parachute module.
        internal static Part ChutePart(Part part)
        {
            if(part==null)return null;
            if(HasChute(part))return part;
            // Only direct children are searched, not deeper descendants.
            for(int i=0;i<part.children.Count;i++)if(HasChute(part.children[i]))return part.children[i];
            return null;
        }
        static bool HasChute(Part p)
        {
            return p!=null&&(Named(p,"RealChuteModule")!=null||Named(p,"ModuleMSLParachute")!=null);
        }
    }
}
