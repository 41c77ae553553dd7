/*
 * Reflection helpers that scan assemblies for subclasses, assignable types or attribute-marked
 * types, and that look up fields and properties by walking up the base-type chain. The
 * assembly-wide scans call GetTypes on each loaded assembly and rethrow a
 * ReflectionTypeLoadException after logging it, so one assembly that cannot be reflected aborts
 * the whole search. Field and property lookups recurse from the given type toward System.Object
 * and return the most-derived match. GetDelegates follows fields named kpm_next and prev on
 * delegate instances to collect linked delegates, visiting each one once.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;


namespace Drasario.Common
{
	public class ReflectionTools
	{
		/// <summary>
		/// Get all types from the assembly that inherit from base class and aren't abstracts.
		/// </summary>
		/// <typeparam name="T">Base class to look for.</typeparam>
		/// <param name="assemblyType">Type of the class used to find right assemply.</param>
		/// <returns>All implementations found.</returns>
		public static System.Type[] GetSubclasses<T>( Type assemblyType )
		{
			return GetSubclasses( typeof( T ), assemblyType );
		}

		/// <summary>
		/// Get all types from the assembly that inherit from base class and aren't abstracts.
		/// </summary>
		/// <param name="baseClass">Base class to look for.</param>
		/// <param name="assemblyType">Type of the class used to find right assemply.</param>
		/// <returns>All implementations found.</returns>
		public static System.Type[] GetSubclasses( Type baseClass, Type assemblyType )
		{
			// Only the assembly that declares assemblyType is scanned, not every loaded assembly.
			System.Type[] sClassList = assemblyType.Assembly.GetTypes();
			List<System.Type> objectList = new List<System.Type>();

			foreach ( System.Type t in sClassList )
			{
				// IsSubclassOf excludes baseClass itself and does not match interface
				// implementations, unlike the IsAssignableFrom check in FindInheritedTypes.
				if ( t.IsSubclassOf( baseClass ) && !t.IsAbstract )
				{
					objectList.Add( t );
				}
			}

			return objectList.ToArray();
		}

		/// <summary>
		/// Finds the inherited children types of the specified type accros all assemblies.
		/// </summary>
		/// <typeparam name="t_type">Parent Type.</typeparam>
		/// <returns>List of children types found.</returns>
		public static List<Type> FindInheritedTypes<t_type>( bool includeAbstracts = false )
		{
			List<Type> childTypes = new List<Type>();
			Assembly[] asssemblies = AppDomain.CurrentDomain.GetAssemblies();

			for ( int index = 0; index < asssemblies.Length; ++index )
			{
				try
				{
					Type[] assemblyTypes = asssemblies[ index ].GetTypes();
					for ( int i = 0; i < assemblyTypes.Length; ++i )
					{
						// IsAssignableFrom also accepts t_type itself and any type implementing it
						// when it is an interface; interfaces count as abstract, so they appear
						// only when includeAbstracts is true.
						if ( typeof( t_type ).IsAssignableFrom( assemblyTypes[ i ] ) && ( !assemblyTypes[ i ].IsAbstract || includeAbstracts ) )
							childTypes.Add( assemblyTypes[ i ] );
					}

				}
				catch ( ReflectionTypeLoadException ex )
				{
					Debug.Log( asssemblies[ index ].FullName + "=> Exception in FindChildrenClassesTypes : The assembly " + asssemblies[ index ].FullName.ToString() + " seems impossible to reflect into. Exception : " + ex.ToString() );
					throw ex;
				}
			}

			return childTypes;
		}

        /// <summary>
        /// Fills names with short type names only, because GetTypesNames is called with
        /// includeNamespace left false.
        /// </summary>
        public static void FindInheritedTypesNames<t_type>( ref string[] names, bool includeAbstracts = false )
        {
            GetTypesNames( FindInheritedTypes<t_type>(includeAbstracts), ref names );
        }

        public static void GetTypesNames( List<Type> types, ref string[] names, bool includeNamespace = false )
        {
            // The caller's array is reused when its length already matches the type count, so
            // repeated calls with the same count do not allocate; otherwise a new array replaces
            // it.
            if ( names == null || names.Length != types.Count )
                names = new string[ types.Count ];

            for ( int i = 0; i < types.Count; ++i )
            {
                if ( includeNamespace )
                    names[ i ] = types[ i ].FullName;
                else
                    names[ i ] = types[ i ].Name;
            }
        }
		/// <summary>
		/// Finds the types marked with the specified attribute accros all assemblies.
		/// </summary>
		/// <typeparam name="T">Attribute Type.</typeparam>
		/// <returns>List of types found.</returns>
		public static List<Type> FindTypesWithAttribute<T>( bool inherit ) where T : Attribute
		{
			return FindTypesWithAttribute( typeof( T ), inherit );
		}

		public static List<Type> FindTypesWithAttribute( Type attributeType, bool inherit )
		{
			List<Type> childTypes = new List<Type>();
			Assembly[] asssemblies = AppDomain.CurrentDomain.GetAssemblies();

			for ( int index = 0; index < asssemblies.Length; ++index )
			{
				try
				{
					Type[] assemblyTypes = asssemblies[ index ].GetTypes();
					for ( int i = 0; i < assemblyTypes.Length; ++i )
					{
						if ( (assemblyTypes[i] as MemberInfo).IsDefined( attributeType ) )
							childTypes.Add( assemblyTypes[ i ] );
					}

				}
				catch ( ReflectionTypeLoadException ex )
				{
					IDrasarioLogger.Log<CommonRuntimeTags>( asssemblies[ index ].FullName + "=> Exception in FindTypesWithAttribute : The assembly " + asssemblies[ index ].FullName.ToString() + " seems impossible to reflect into. Exception : " + ex.ToString(), null );
					throw;
				}
			}

			return childTypes;
		}

		public static FieldInfo GetField( Type type, string name )
		{
			// Stopping at System.Object ends the recursion before its fields are searched; for
			// interfaces BaseType is null, so the walk stops at the null check instead.
			if ( type == typeof( System.Object ) )
				return null;

			BindingFlags bindingFlags = BindingFlags.Instance |
								BindingFlags.Public |
								BindingFlags.NonPublic;
			// Type.GetField does not return private fields declared on base classes, which is why
			// the search continues up through BaseType.
			FieldInfo fieldInfo = type.GetField( name, bindingFlags );

			if ( fieldInfo != null )
				return fieldInfo;

			if ( type.BaseType != null )
			{
				return GetField( type.BaseType, name ); //Came from http://forum.unity3d.com/threads/58287-Serialize-a-child-class-with-unity-3-3
			}
			
			return null;
		}

		/// <summary>
		/// Logs and returns null when no field matches, so a null result can mean either a missing
		/// field or a field that holds null.
		/// </summary>
		public static object GetValueFromInstanceField( object instance, string fieldName )
		{
			FieldInfo info = GetField( instance.GetType(), fieldName );
			if ( info == null )
			{
				IDrasarioLogger.Log<CommonRuntimeTags>($"[{ typeof( ReflectionTools ).Name}]: field {fieldName} not found in object of type {instance.GetType().Name}", null );
				return null;
			}
			return info.GetValue( instance );
		}

		/// <summary>
		/// A missing field is logged and the value is discarded without throwing.
		/// </summary>
		public static void SetValueToInstanceField( object instance, string fieldName, object value )
		{
			FieldInfo info = GetField( instance.GetType(), fieldName );
			if ( info == null )
			{
				IDrasarioLogger.Log<CommonRuntimeTags>($"[{ typeof( ReflectionTools ).Name}]: field {fieldName} not found in object of type {instance.GetType().Name}", null );
				return;
			}
			info.SetValue( instance, value );
		}

		public static List<FieldInfo> GetFieldsWithAttribute<T>( Type type ) where T : Attribute
		{
			List<FieldInfo> attributeFieldInfos = new List<FieldInfo>();
			GetFieldsWithAttribute( type, typeof( T ), ref attributeFieldInfos );
			return attributeFieldInfos;
		}

		/// <summary>
		/// Recursing into the base type before reading this type's fields puts base-class fields
		/// first in the list, and DeclaredOnly keeps each field from being added again at every
		/// derived level.
		/// </summary>
		public static void GetFieldsWithAttribute( Type type, Type attributeType, ref List<FieldInfo> fieldInfos )
		{
			if ( type.BaseType != null )
			{
				GetFieldsWithAttribute( type.BaseType, attributeType, ref fieldInfos ); //Came from http://forum.unity3d.com/threads/58287-Serialize-a-child-class-with-unity-3-3
			}

			FieldInfo[] typeFieldInfos = type.GetFields( BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly ); //Those Flags made it work on Struct

			foreach ( FieldInfo info in typeFieldInfos )
			{
				if ( ( info as MemberInfo )?.IsDefined( attributeType ) == true )
					fieldInfos.Add( info );
			}
		}

        public static PropertyInfo GetProperty( Type type, string name )
        {
            if ( type == typeof( System.Object ) )
                return null;

            // IgnoreCase makes the property lookup case-insensitive, unlike GetField, which needs
            // the exact name.
            BindingFlags bindingFlags = BindingFlags.IgnoreCase |
                                BindingFlags.Instance |
                                BindingFlags.Public |
                                BindingFlags.NonPublic;
            System.Reflection.PropertyInfo propertyInfo = type.GetProperty( name, bindingFlags );

            if ( propertyInfo != null )
                return propertyInfo;

            if ( type.BaseType != null )
            {
                return GetProperty( type.BaseType, name ); //Came from http://forum.unity3d.com/threads/58287-Serialize-a-child-class-with-unity-3-3
            }

            return null;
        }

        /// <summary>
        /// The Contains check stops the walk when a delegate is reached again, so links through
        /// kpm_next or prev that loop back do not recurse forever; a delegate type with neither
        /// field is just added by itself.
        /// </summary>
        public static void GetDelegates( Delegate delegateInstance, List<Delegate> delegates )
        {
            if ( delegates.Contains( delegateInstance ) )
                return;

            delegates.Add( delegateInstance );

            FieldInfo kpm_nextInstanceField = GetField( delegateInstance.GetType(), "kpm_next" );
            if ( kpm_nextInstanceField != null )
            {
                Delegate delegateKpmNext = kpm_nextInstanceField.GetValue( delegateInstance ) as Delegate;
                if ( delegateKpmNext != null )
                    GetDelegates( delegateKpmNext, delegates );
            }

            FieldInfo previousField = GetField( delegateInstance.GetType(), "prev" );

            if ( previousField != null )
            {
                Delegate previousDelegate = previousField.GetValue( delegateInstance ) as Delegate;
                if ( previousDelegate != null )
                    GetDelegates( previousDelegate, delegates );
            }
        }

        /// <summary>
        /// Type.GetType without an assembly-qualified name searches only the calling assembly and
        /// the core library, so each loaded assembly is then asked in turn and the first match is
        /// returned.
        /// </summary>
        public static System.Type GetType( string typeName )
        {
            var type = Type.GetType( typeName );
            if ( type != null )
                return type;

            foreach ( var a in AppDomain.CurrentDomain.GetAssemblies() )
            {
                type = a.GetType( typeName );
                if ( type != null )
                    return type;
            }
            return null;
        }
    }
}
