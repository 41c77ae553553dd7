/*
 * Marks classes whose static constructor must run at startup, such as CoroutineManager, which
 * subscribes to scene updates there. Unity calls Initialize through RuntimeInitializeOnLoadMethod.
 * It scans every type in every loaded assembly and forces the class constructor of each marked
 * type. For any type, marked or not, it also calls a static method named StaticConstructor if
 * reflection finds one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection;

using UnityEngine;

[Serializable]
public class StaticConstructorAttribute : Attribute {
    private static bool _initialized;

    [RuntimeInitializeOnLoadMethod]
    static private void Initialize() {
        if (_initialized) {
            return;
        }
        _initialized = true;

        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

        foreach (Assembly assembly in assemblies) {
            try {
                Type[] types = assembly.GetTypes();

                foreach (Type type in types) {
                    if (type.IsDefined(typeof(StaticConstructorAttribute), true)) {
                        try {
                            // The runtime runs a class constructor at most once, so a type that is
                            // already initialized is unaffected.
                            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                        }
                        catch (TypeInitializationException e) {
                            Debug.LogError(e.InnerException);
                        }
                    }

                    BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

                    // FlattenHierarchy also finds an inherited public or protected
                    // StaticConstructor, so one base method can run once for each derived type.
                    MethodInfo info = type.GetMethod("StaticConstructor", flags);
                    if (info != null) {
                        try {
                            info.Invoke(null, null);
                        }
                        catch (TargetInvocationException e) {
                            Debug.LogError(e.InnerException);
                        }
                        catch (Exception e) {
                            Debug.LogException(e);
                        }
                    }
                }
            }
            catch (Exception e) {
                // An exception here, such as one from GetTypes, skips the remaining types of that
                // assembly only.
                Debug.LogException(e);
            }
        }
    }
}
