// Stand-in for the ModuleManager plug-in: its post-patch callback registry, and the calls it makes once it
// has patched the game database (the callbacks, then every loaded type's static ModuleManagerPostLoad()).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ModuleManager
{
    public delegate void ModuleManagerPostPatchCallback();

    public static class PostPatchLoader
    {
        static readonly List<ModuleManagerPostPatchCallback> callbacks = new List<ModuleManagerPostPatchCallback>();

        public static void AddPostPatchCallback(ModuleManagerPostPatchCallback callback) { callbacks.Add(callback); }

        public static void Run(IEnumerable<Assembly> loaded)
        {
            ModuleManagerPostPatchCallback[] now = callbacks.ToArray();
            callbacks.Clear();
            foreach (ModuleManagerPostPatchCallback c in now) c();
            foreach (Assembly a in loaded)
                foreach (Type t in a.GetTypes())
                {
                    MethodInfo m = t.GetMethod("ModuleManagerPostLoad", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (m != null) m.Invoke(null, null);
                }
        }
    }
}
