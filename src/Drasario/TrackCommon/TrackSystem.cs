/*
 * Defines a closed set of track-system tags, each a singleton whose InternalValue is its own
 * class's type hash code, plus a TrackPlugin holder for a TrackProxy. On first use TrackPlugin
 * scans the loaded assemblies for a class derived from TrackProxy and runs its static constructor,
 * then exposes whatever proxy has been assigned.
 */
using Drasario.TrackCommon.Track;
using System;
using System.Reflection;
using UnityEngine;

namespace Drasario.TrackCommon
{
    #region Track Definition

    public class TrackSystem
    {
        public int InternalValue {
            get;
            protected set;
        }

        /// <summary>
        /// Protected, so instances come only from the static fields here and in derived classes.
        /// </summary>
        protected TrackSystem(int internalValue)
        {
            InternalValue = internalValue;
        }

        public static readonly TrackSystem None = new TrackSystem(typeof(TrackSystem).GetHashCode());
    }

    public class CommonTrackSystem : TrackSystem
    {
        protected CommonTrackSystem(int internalValue) : base(internalValue) { }
        public static readonly CommonTrackSystem Value = new CommonTrackSystem(typeof(CommonTrackSystem).GetHashCode());
    }

    public class LinearTrackSystem : TrackSystem
    {
        protected LinearTrackSystem(int internalValue) : base(internalValue) { }
        public static readonly LinearTrackSystem Value = new LinearTrackSystem(typeof(LinearTrackSystem).GetHashCode());
    }

    public class ComplexGraphTrackSystem : TrackSystem
    {
        protected ComplexGraphTrackSystem(int internalValue) : base(internalValue) { }
        public static readonly ComplexGraphTrackSystem Value = new ComplexGraphTrackSystem(typeof(ComplexGraphTrackSystem).GetHashCode());
    }

    public class ComplexGraphCircuitTrackSystem : TrackSystem
    {
        protected ComplexGraphCircuitTrackSystem(int internalValue) : base(internalValue) { }
        public static readonly ComplexGraphCircuitTrackSystem Value = new ComplexGraphCircuitTrackSystem(typeof(ComplexGraphCircuitTrackSystem).GetHashCode());
    }

    #endregion

    /// <summary>
    /// Plugin Class, useful to access/query track functions/informations
    /// </summary>
    public class TrackPlugin
    {
        /// <summary>
        /// Runs once, before TrackPlugin's first member access. Only the first subclass found is
        /// initialised; assemblies whose type listing throws are skipped silently.
        /// </summary>
        static TrackPlugin()
        {
            var proxyType = typeof(TrackProxy);

            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = asm.FullName;
                try
                {
                    foreach (var type in asm.GetTypes())
                    {
                        // Excludes TrackProxy itself, so only derived types, at any depth, count.
                        if (type != proxyType && proxyType.IsAssignableFrom(type))
                        {
                            // force the class constructor to run
                            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                            return;
                        }
                    }
                }
                catch { }
            }
            // Reached only when no assembly yields a TrackProxy subclass.
            Debug.LogError("Failed to initialize TrackProxy");
        }

        private static TrackProxy _proxy;

        /// <summary>
        /// The getter returns null until a value is assigned.
        /// </summary>
        public static TrackProxy Proxy
        {
            get {
                return _proxy;
            }
            set {
                _proxy = value;
            }
        }
    }
}
