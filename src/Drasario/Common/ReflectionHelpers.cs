/*
 * Reflection utilities built around GetFieldsIncludingInherited, which collects a type's instance
 * fields with the base class first. MigrateObjectType and its recursive CopyFields use it to
 * rebuild an object as a different type by matching field names, and RenameInAllFields uses it to
 * rewrite string fields in place. The remaining helpers scan loaded assemblies for subclasses,
 * test inheritance against open generic definitions, and compare a method's signature with a
 * delegate's.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Set of helpers for reflection
    /// </summary>
    public static class ReflectionHelpers
    {
        /// <summary>
        /// Can be used to replace an instance of a type by a new one by renaming the old file/class.<br/>
        /// In this case, the values contained in the old type will be copied in the new one if the field names are the same.
        /// </summary>
        public static object MigrateObjectType(object srcObject, Type newType)
        {
            Type previousType = srcObject.GetType();
            // Returns null, not srcObject, when the type already matches, so the caller must keep
            // its original object in that case; srcObject must be non-null for GetType.
            if (previousType != newType)
            {
                UnityEngine.Debug.Log("Migrating Object " + srcObject + " : Type has changed from " + previousType.FullName + " to " + newType.FullName + ". Parameters will be kept as much as possible.");
                // newType needs a public parameterless constructor or must be a value type,
                // otherwise Activator throws.
                object newTypeObject = Activator.CreateInstance(newType);
                CopyFields(srcObject, newTypeObject);
                return newTypeObject;
            }
            return null;
        }

        /// <summary>
        /// Only string fields of the object's own type chain are changed, not strings inside nested
        /// objects, and fields marked NonSerialized are skipped. Replace changes every ordinal
        /// occurrence, so "Old/OldChild" with Old renamed to New gives "New/NewChild".
        /// </summary>
        public static void RenameInAllFields(object srcObject, string labelBeforeRename, string labelAfterRename)
        {
            Type type = srcObject?.GetType();
            // A null object or a primitive leaves everything untouched.
            if (type != null && !type.IsPrimitive)
            {
                List<FieldInfo> fields = new List<FieldInfo>();
                GetFieldsIncludingInherited(fields, type);
                for (int i = 0; i < fields.Count; ++i)
                {
                    FieldInfo field = fields[i];
                    Type fieldType = field.FieldType;
                    if (!fieldType.IsPrimitive && !fieldType.IsPointer)
                    {
                        if (fieldType == typeof(string))
                        {
                            if (!field.IsNotSerialized)
                            {
                                string fieldString = (string)field.GetValue(srcObject);
                                if (fieldString != null)
                                {
                                    fieldString = fieldString.Replace(labelBeforeRename, labelAfterRename);
                                    field.SetValue(srcObject, fieldString);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursing before adding puts base fields ahead of derived ones. DeclaredOnly lists each
        /// level's own fields once, and walking the levels also reaches private base fields that a
        /// plain GetFields call omits. Recursion stops at a type with no base, and fields are
        /// appended without clearing the collection.
        /// </summary>
        public static void GetFieldsIncludingInherited(ICollection<FieldInfo> fields, Type t)
        {
            BindingFlags bindingFlags = BindingFlags.Public |
                                        BindingFlags.NonPublic |
                                        BindingFlags.Instance |
                                        BindingFlags.DeclaredOnly;
            Type baseType = t.BaseType;
            if (baseType != null)
                GetFieldsIncludingInherited(fields, baseType);
            var fieldInfos = t.GetFields(bindingFlags);
            foreach (var fieldInfo in fieldInfos)
            {
                fields.Add(fieldInfo);
            }
        }

        /// <summary>
        /// IsSubclassOf keeps only classes deriving from t_type, not t_type itself, so an interface
        /// as t_type finds nothing. An assembly whose GetTypes throws is skipped whole. When
        /// removeAbstract is true, abstract types are dropped; when it is false, they are kept.
        /// </summary>
        public static List<Type> GetAllSubclasses<t_type>(bool removeAbstract = false)
        {
            List<Type> typeList = new List<Type>();
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            Type typeFromHandle = typeof(t_type);
            foreach (Assembly assembly in assemblies)
            {
                try
                {
                    foreach (Type type in assembly.GetTypes())
                    {
                        if (type.IsSubclassOf(typeFromHandle) && (!type.IsAbstract || !removeAbstract))
                            typeList.Add(type);
                    }
                }
                catch
                {
                }
            }

            return typeList;
        }

        /// <summary>
        /// With an open generic definition, returns the first closed type on the base chain built
        /// from it, so class MyList : List&lt;int&gt; with List&lt;&gt; gives List&lt;int&gt;.
        /// Otherwise climbs while each base is still assignable and returns the topmost one: for C
        /// : B : A with mostBasicType A it returns A. Returns null when actualType was never
        /// assignable.
        /// </summary>
        public static Type FindMostBasicTypeAssignableFrom(Type actualType, Type mostBasicType)
        {
            if (mostBasicType.IsGenericTypeDefinition)
            {
                while (actualType != null)
                {
                    if (actualType.IsGenericType && actualType.GetGenericTypeDefinition() == mostBasicType)
                        return actualType;
                    actualType = actualType.BaseType;
                }

                return null;
            }

            Type mostBasicType1 = null;
            while (mostBasicType.IsAssignableFrom(actualType))
            {
                mostBasicType1 = actualType;
                actualType = actualType.BaseType;
            }

            return mostBasicType1;
        }

        /// <summary>
        /// Open generic definitions are matched only along the base class chain, so
        /// typeof(List&lt;int&gt;).InheritsFrom(typeof(IList&lt;&gt;)) is false. Closed or
        /// non-generic bases use IsAssignableFrom, which also accepts interfaces and the type
        /// itself.
        /// </summary>
        public static bool InheritsFrom(this Type specializedType, Type baseType)
        {
            if (!baseType.IsGenericTypeDefinition)
                return baseType.IsAssignableFrom(specializedType);
            while (specializedType != null)
            {
                if (specializedType.IsGenericType && specializedType.GetGenericTypeDefinition() == baseType)
                    return true;
                specializedType = specializedType.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Demands exact type equality for each parameter and for the return type, so a method
        /// taking object does not match a delegate parameter of string.
        /// </summary>
        public static bool IsDelegateCreatableFromMethodInfo<T>(MethodInfo method) where T : Delegate
        {
            MethodInfo methodInfo = typeof(T).GetMethod("Invoke");
            ParameterInfo[] delegateParameters = methodInfo.GetParameters();
            ParameterInfo[] methodParameters = method.GetParameters();
            if (delegateParameters.Length != methodParameters.Length)
                return false;
            for (int index = 0; index < delegateParameters.Length; ++index)
            {
                if (!delegateParameters[index].ParameterType.Equals(methodParameters[index].ParameterType))
                    return false;
            }

            return methodInfo.ReturnType.Equals(method.ReturnType);
        }

        /// <summary>
        /// Each source field is matched first by name and type, then by name alone with recursive
        /// conversion. Unmatched source fields are dropped, and unmatched destination fields keep
        /// their defaults. Find takes the first hit, which with base-first order is the base class
        /// field when names repeat.
        /// </summary>
        static void CopyFields(object srcObject, object destinationObject)
        {
            List<FieldInfo> srcFields = new List<FieldInfo>();
            List<FieldInfo> destFields = new List<FieldInfo>();
            GetFieldsIncludingInherited(srcFields, srcObject.GetType());
            GetFieldsIncludingInherited(destFields, destinationObject.GetType());

            for (int i = 0; i < srcFields.Count; ++i)
            {
                FieldInfo loadedInfo = srcFields[i];
                FieldInfo savedInfo = destFields.Find((field) => field.FieldType == loadedInfo.FieldType &&
                                                                 field.Name == loadedInfo.Name);
                // An exact match assigns the value as is, so a reference-type value ends up shared
                // by both objects.
                if (savedInfo != null)
                    savedInfo.SetValue(destinationObject, loadedInfo.GetValue(srcObject));
                else
                {
                    savedInfo = destFields.Find((field) => field.Name == loadedInfo.Name);
                    if (savedInfo != null)
                    {
                        if (savedInfo.FieldType.IsArray)
                        {
                            Type elementType = savedInfo.FieldType.GetElementType();
                            Array loadedArray = (Array)loadedInfo.GetValue(srcObject);
                            // The element count comes from a field named "_size" on the source
                            // object when present, the way List<T> stores its array and count, else
                            // from the array length; only the first size slots are converted and the
                            // rest stay default.
                            var sizeFieldInfo = srcFields.Find((field) => field.Name == "_size");
                            int size = sizeFieldInfo != null ? (int)sizeFieldInfo.GetValue(srcObject) : loadedArray.GetLength(0);
                            Array newArray = Array.CreateInstance(elementType, loadedArray.GetLength(0));
                            for (int j = 0; j < size; ++j)
                            {
                                // elementType needs a parameterless constructor. Each of the first
                                // size source elements must be non-null, because CopyFields calls
                                // GetType on it.
                                object destElem = Activator.CreateInstance(elementType);
                                CopyFields(loadedArray.GetValue(j), destElem);
                                newArray.SetValue(destElem, j);
                            }

                            savedInfo.SetValue(destinationObject, newArray);
                        }
                        else
                        {
                            object loadedValue = loadedInfo.GetValue(srcObject);
                            // A null source value leaves the destination field null; otherwise a
                            // new instance of the destination field type is filled field by field.
                            object destElem = loadedValue != null ? Activator.CreateInstance(savedInfo.FieldType) : null;
                            if (loadedValue != null)
                                CopyFields(loadedValue, destElem);
                            savedInfo.SetValue(destinationObject, destElem);
                        }
                    }
                }
            }
        }
    }
}
