/*
 * Links sensor asset types to sensor types in the shared factory through class attributes. At
 * runtime load, Initialize scans every loaded assembly for classes marked with this attribute. It
 * then reads each marked class's attribute instances, and building each instance runs the
 * constructor, which records one asset-type to sensor-type pair. The static flag makes any later
 * call to Initialize do nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Drasario.Common;
using Drasario.GCU3.Factory;
using UnityEngine;

namespace Drasario.GCU3.Sensors.Attributes
{
    /// <summary>
    /// AllowMultiple lets one class declare several asset-to-sensor pairs, and each pair is
    /// registered separately.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RegisterForAssetAttribute : Attribute
    {
        /// <summary>
        /// Static and set before the scan starts, so the assembly scan runs at most once per
        /// application domain.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// The constructor runs each time reflection builds an instance of the attribute, so
        /// registration happens as a side effect of reading the attribute, not of declaring it.
        /// </summary>
        public RegisterForAssetAttribute(Type sensorAssetType, Type sensorType)
        {
            Drasario.GCU3.Factory.IFactory<ISensorAsset, ISensor>.RegisterFactoryAssociation(sensorAssetType, sensorType);
        }
        
        /// <summary>
        /// Unity calls this automatically at runtime load, so sensor types are registered before
        /// scene code asks the factory to create sensors.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        public static void Initialize()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            // For example, the scan returns PedalSensor and RPMSensor, which both carry this
            // attribute.
            List<Type> types = FindTypesWithAttribute<RegisterForAssetAttribute>(true);
            
            foreach (Type type in types)
            {
                // The loop body is empty on purpose: GetCustomAttributes builds each attribute
                // instance, and the constructor of each instance performs the registration.
                foreach (RegisterForAssetAttribute attribute in type.GetCustomAttributes<RegisterForAssetAttribute>(true))
                {
                }
            }
        }

        private static List<Type> FindTypesWithAttribute<T>(bool inherit) where T : Attribute
        {
            return FindTypesWithAttribute(typeof(T), inherit);
        }

        /// <summary>
        /// Loops over every assembly in the current domain and keeps each type on which the
        /// attribute is defined.
        /// </summary>
        private static List<Type> FindTypesWithAttribute(Type attributeType, bool inherit)
        {
            // Hold our results
            List<Type> list = new List<Type>();
            
            // Get all assemblies
            Assembly[] assemblys = AppDomain.CurrentDomain.GetAssemblies();
            
            // Iterate through all assemblies
            for (int i = 0; i < assemblys.Length; i++)
            {
                // One assembly that cannot be fully reflected logs, keeps the types that did load,
                // and the scan of the remaining assemblies continues.
                try
                {
                    // Get all types in the assembly
                    Type[] types = assemblys[i].GetTypes();
                    // Iterate through all types
                    for (int j = 0; j < types.Length; j++)
                    {
                        // if the type has our custom attribute then add it to our list
                        if (types[j].IsDefined(attributeType))
                        {
                            list.Add(types[j]);
                        }
                    }
                }
                catch (ReflectionTypeLoadException reflectionTypeLoadException)
                {
                    // The message includes the exception, so the loader's per-type failure details
                    // end up in the log.
                    IDrasarioLogger.Log<CommonRuntimeTags>( assemblys[i].FullName + "=> Exception in FindTypesWithAttribute : The assembly " + assemblys[i].FullName + " seems impossible to reflect into. Exception : " + reflectionTypeLoadException, null);
                    foreach (Type loadedType in reflectionTypeLoadException.Types)
                    {
                        // The Types array of this exception holds null for every type that failed
                        // to load, so null entries are skipped.
                        if (loadedType != null && loadedType.IsDefined(attributeType))
                        {
                            list.Add(loadedType);
                        }
                    }
                }
               
            }

            return list;
        }
    }
}
