/*
 * Builds assembly-qualified type names from a DtdType description and resolves them with
 * Type.GetType. The namespace, enclosing type names, type name and generic part are joined, then a
 * group separator and an assembly name are added. Types whose namespace text does not start with
 * "System" get the static Assembly's name, or this class's own assembly when that field is null.
 * System types keep the DtdType's recorded assembly. Because Assembly is static, setting it
 * changes name composition for every instance.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Common
{
	public class DtdGeneratedCSharpBinder : DtdCSharpBinder
	{
		/// <summary>
		/// When null, non-System names fall back to the assembly that contains this class.
		/// </summary>
		public static System.Reflection.Assembly Assembly;
		
		public override string ComposeTypeFullName(DtdType type)
		{
			string typeNameSpace = string.Empty;
			// An empty namespace leaves typeNameSpace empty, and "" does not start with "System",
			// so such types take the non-System assembly branch.
			if (type._nameSpace.Length != 0)
				typeNameSpace = type._nameSpace + DtdBinder.NameSpaceSeparator;

			string typeName = typeNameSpace + this.GetEnclosingTypeNames(type) + type._name + GetGenericName(type);
			if (!typeNameSpace.StartsWith("System"))
			{
				if (Assembly == null)
					typeName = typeName + DtdBinder.GroupSeparator + typeof(DtdGeneratedCSharpBinder).Assembly.GetName().Name;
				else
					typeName = typeName + DtdBinder.GroupSeparator + " " + Assembly.GetName().Name;
			}
			else
				typeName = typeName + DtdBinder.GroupSeparator + " " + type._assembly;
			return typeName;
		}

		/// <summary>
		/// Same composition as above, except the generic part is built from the supplied subTypes
		/// list.
		/// </summary>
		public override string ComposeTypeFullName(DtdType type, List<Type> subTypes)
		{
			string typeNameSpace = string.Empty;
			if (type._nameSpace.Length != 0)
				typeNameSpace = type._nameSpace + DtdBinder.NameSpaceSeparator;

			string typeName = typeNameSpace + this.GetEnclosingTypeNames(type) + type._name + GetGenericName(type, subTypes);
			if (!typeNameSpace.StartsWith("System"))
			{
				if (Assembly == null)
					typeName = typeName + DtdBinder.GroupSeparator + typeof(DtdGeneratedCSharpBinder).Assembly.GetName().Name;
				else
					typeName = typeName + DtdBinder.GroupSeparator + " " + Assembly.GetName().Name;
			}
			else
				typeName = typeName + DtdBinder.GroupSeparator + " " + type._assembly;
			return typeName;
		}
		
		public override object GetBindTypeByFullName(DtdType type)
		{
			string fullName = ComposeTypeFullName(type);
			// Returns null when the composed name does not resolve.
			Type t = Type.GetType(fullName);
			if (t == null)
				t = Type.GetType(fullName);

			return t;
		}
	}
}
