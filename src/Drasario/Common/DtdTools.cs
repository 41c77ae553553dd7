using System;
using System.Collections;
using System.Collections.Generic;

namespace Drasario.Common
{
    /// <summary>
    /// Helpers of the Dtd serializer: logging, list sizing, reflection look-ups, and one-call
    /// Serialize/Deserialize through a fresh DtdSerializer.
    /// </summary>
    public static class DtdTools
    {
        public static void LogError(string message)
        {
            UnityEngine.Debug.LogError(message);
        }

        /// <summary>
        /// Grows the list with default(T) entries or cuts it from the end, so it holds size items.
        /// </summary>
        public static void Resize<T>(List<T> list, int size)
        {
            Resize<T>(list, size, default(T));
        }

        /// <summary>
        /// Grows the list with element or cuts it from the end, so it holds size items.
        /// </summary>
        public static void Resize<T>(IList list, int size, T element)
        {
            while (list.Count > size)
            {
                list.RemoveAt(list.Count - 1);
            }
            while (list.Count < size)
            {
                list.Add(element);
            }
        }

        /// <summary>
        /// Returns the type in heritedType's hierarchy (itself, a base type or an interface) that
        /// baseType stands for, or null. A generic definition such as List&lt;&gt; matches any of
        /// its constructed types.
        /// </summary>
        public static Type IsAssignableFrom(Type heritedType, Type baseType)
        {
            if (heritedType == null || baseType == null)
            {
                return null;
            }
            if (baseType.IsGenericTypeDefinition)
            {
                for (Type t = heritedType; t != null; t = t.BaseType)
                {
                    if (t.IsGenericType && t.GetGenericTypeDefinition() == baseType)
                    {
                        return t;
                    }
                }
                if (baseType.IsInterface)
                {
                    foreach (Type i in heritedType.GetInterfaces())
                    {
                        if (i.IsGenericType && i.GetGenericTypeDefinition() == baseType)
                        {
                            return i;
                        }
                    }
                }
                return null;
            }
            return baseType.IsAssignableFrom(heritedType) ? baseType : null;
        }

        /// <summary>
        /// The interfaces that type itself adds, leaving out those its base type already has.
        /// </summary>
        public static List<Type> GetInterfacesDeclareOnly(Type type)
        {
            List<Type> interfaces = new List<Type>(type.GetInterfaces());
            if (type.BaseType != null)
            {
                foreach (Type inherited in type.BaseType.GetInterfaces())
                {
                    interfaces.Remove(inherited);
                }
            }
            return interfaces;
        }

        /// <summary>
        /// The first attribute of that kind declared on the type itself, or null.
        /// </summary>
        public static T GetAttribute<T>(Type type) where T : Attribute
        {
            object[] attributes = type.GetCustomAttributes(typeof(T), false);
            return attributes.Length > 0 ? (T)attributes[0] : null;
        }

        /// <summary>
        /// Property name for a field: leading underscores dropped, first letter upper case, so
        /// "_maxSpeed" gives "MaxSpeed".
        /// </summary>
        public static string GetPropertyName(string fieldName)
        {
            string name = fieldName.TrimStart('_');
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        public static byte[] Serialize<T>(T instance) where T : class
        {
            return new DtdSerializer().Serialize<T>(instance);
        }

        public static T Deserialize<T>(byte[] content) where T : class
        {
            return new DtdSerializer().Deserialize<T>(content);
        }
    }
}
