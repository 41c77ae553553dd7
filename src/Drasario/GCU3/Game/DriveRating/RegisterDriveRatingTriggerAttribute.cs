/*
 * Registers settings-to-trigger pairings with the drive-rating factory through class attributes.
 * Each attribute's constructor makes the factory association, and Initialize, run by Unity at
 * load, scans every loaded assembly for classes carrying the attribute and reads those attributes
 * so that their constructors run. A static flag limits the scan to a single pass.
 */
using Drasario.Common;
using Drasario.GCU3.Factory;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RegisterDriveRatingTriggerAttribute : Attribute
    {
        public RegisterDriveRatingTriggerAttribute(Type triggerSettings, Type trigger)
        {
            // Registration happens as a side effect of constructing the attribute, not of
            // declaring it on a class.
            Drasario.GCU3.Factory.IFactory<IDriveRatingTriggerSettings, IDriveRatingTrigger>.RegisterFactoryAssociation(triggerSettings, trigger);
        }

        static bool _initialized = false;

        [RuntimeInitializeOnLoadMethod]
        public static void Initialize()
        {
            if (_initialized)
                return;

            _initialized = true;

            var types = FindTypesWithAttribute<RegisterDriveRatingTriggerAttribute>(true);
            foreach (var type in types)
            {
                // GetCustomAttributes constructs each attribute instance on the class, running the
                // constructor above for every pairing; with AllowMultiple set, one class can
                // register several.
                var attributes = type.GetCustomAttributes<RegisterDriveRatingTriggerAttribute>(true);
            }
        }

        private static List<Type> FindTypesWithAttribute<T>(bool inherit) where T : Attribute
        {
            return FindTypesWithAttribute(typeof(T), inherit);
        }

        private static List<Type> FindTypesWithAttribute(Type attributeType, bool inherit)
        {
            List<Type> types = new List<Type>();

            // Covers only the assemblies loaded into the current domain when the scan runs.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            for (int i = 0; i < assemblies.Length; i += 1)
            {
                try
                {
                    var assemblyTypes = assemblies[i].GetTypes();
                    for (int j = 0; j < assemblyTypes.Length; j += 1)
                    {
                        if (assemblyTypes[j].IsDefined(attributeType))
                        {
                            types.Add(assemblyTypes[j]);
                        }
                    }
                }
                catch (ReflectionTypeLoadException e)
                {
                    IDrasarioLogger.Log<CommonRuntimeTags>(
                        assemblies[i].FullName + "=> Exception in FindTypesWithAttribute : The assembly " +
                        assemblies[i].FullName + " seems impossible to reflect into. Exception : " + e,
                        null
                    );
                    // Logs which assembly could not be reflected, then keeps the types that did
                    // load and goes on with the other assemblies.
                    foreach (var loadedType in e.Types)
                    {
                        if (loadedType != null && loadedType.IsDefined(attributeType))
                        {
                            types.Add(loadedType);
                        }
                    }
                }
            }

            return types;
        }
    }
}
