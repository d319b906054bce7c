/*
 * Hooks a static non-public method into ModuleManager's post-patch callbacks through reflection,
 * so this assembly needs no compile-time reference to ModuleManager. Any exception is logged as a
 * warning and otherwise ignored.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MSLAeroshell
{
    // Registers a static method as a ModuleManager post-patch callback. The
    // types are looked up by reflection so ModuleManager is no hard reference.
    internal static class MSLPostPatch
    {
        internal static void Register(Type owner, string method)
        {
            try
            {
                Type loader = null;
                Type callbackType = null;
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    // The first loaded assembly that defines each type is the one used.
                    if (loader == null) loader = a.assembly.GetType("ModuleManager.PostPatchLoader");
                    if (callbackType == null) callbackType = a.assembly.GetType("ModuleManager.ModuleManagerPostPatchCallback");
                }
                MethodInfo add = loader != null ? loader.GetMethod("AddPostPatchCallback", BindingFlags.Static | BindingFlags.Public) : null;
                // If ModuleManager's types are absent, nothing is registered and nothing is
                // logged. If the owner method is missing, CreateDelegate throws and the catch logs
                // it.
                if (add != null && callbackType != null)
                    add.Invoke(null, new object[] { Delegate.CreateDelegate(callbackType, owner.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)) });
            }
            catch (Exception e)
            {
                Debug.LogWarning("[MSLAeroshell] " + owner.Name + ": no post-patch callback (" + e.Message + ")");
            }
        }
    }
}
