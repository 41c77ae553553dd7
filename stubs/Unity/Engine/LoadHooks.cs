// Stand-in for the Unity engine's start: not the engine; the engine-side call that runs an
// assembly's [RuntimeInitializeOnLoadMethod] hooks in the engine's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class LoadHooks
    {
        /// <summary>The engine's order of the load types.</summary>
        public static readonly RuntimeInitializeLoadType[] Order =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        /// <summary>The hooks of one load type declared in the assembly.</summary>
        public static List<MethodInfo> Find(Assembly assembly, RuntimeInitializeLoadType loadType)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            return types.Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetMethods(flags))
                .Where(m => m.GetParameters().Length == 0 &&
                            m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == loadType)
                .ToList();
        }

        /// <summary>Runs the hooks of one load type; <paramref name="onRun"/> sees each before it runs.</summary>
        public static void Run(Assembly assembly, RuntimeInitializeLoadType loadType, Action<MethodInfo> onRun = null)
        {
            foreach (MethodInfo hook in Find(assembly, loadType))
            {
                onRun?.Invoke(hook);
                hook.Invoke(null, null);
            }
        }

        /// <summary>Runs every hook of the assembly in the engine's order.</summary>
        public static void RunAll(Assembly assembly, Action<MethodInfo> onRun = null)
        {
            foreach (RuntimeInitializeLoadType loadType in Order)
                Run(assembly, loadType, onRun);
        }
    }
}
