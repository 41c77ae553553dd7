/*
 * Generates C# source that redeclares the types recorded in a serialized type table.
 * Generate(reader, writer) loads the table through DtdSerializer.DeserializeClasses. It then
 * builds one EnclosingType node per type and adds nodes for dotted namespace names. It links every
 * node to its enclosing type or namespace and turns those parent links into a tree. The tree is
 * written depth first: namespace blocks, then classes, structs, interfaces and enums nested inside
 * them. GetTypeName shortens type references by leaving out any outer scope that the type being
 * written already sits inside.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Drasario.Common
{
public class DtdCSharpCodeGenerator
{
	/// <summary>
	/// Node for either a type (Type set) or one namespace segment (Type null, NameSpace set);
	/// Parent links form the nesting used for the tree and for name qualification.
	/// </summary>
	public class EnclosingType
	{
		public EnclosingType Parent;
		public DtdType Type;
		public string NameSpace;
	}

	public static readonly string GeneratedProperty = "DtdGeneratedProperty";
	public static readonly string GeneratedAssembly = "DtdGeneratedAssembly";

	private DtdSerializer Serializer;

	private Dictionary<string, EnclosingType> NameSpaces;
	/// <summary>
	/// The first entries line up with the type table by index, so EnclosingTypes[type._index] finds
	/// a type's node; namespace nodes are appended after them.
	/// </summary>
	private List<EnclosingType> EnclosingTypes;

	public void Generate(string dtdFileName, string classesFileName)
	{
		using (var file = File.CreateText(classesFileName))
		using (var dtd = new DtdBinaryReader(File.Open(dtdFileName, FileMode.Open)))
			Generate(dtd, file);
	}

	private EnclosingType TryAddNameSpace(string fullNameSpace)
	{
		EnclosingType parentEntry;
		// Splits at the last dot and recurses on the prefix, so "A.B.C" creates C (parent B), B
		// (parent A) and A (no parent); each full name is cached, so shared prefixes reuse one
		// node.
		if (NameSpaces.TryGetValue(fullNameSpace, out parentEntry) == false)
		{
			parentEntry = new EnclosingType();
			EnclosingTypes.Add(parentEntry);
			var lastDot = fullNameSpace.LastIndexOf(".");
			if (lastDot >= 0)
			{
				var firstPart = fullNameSpace.Substring(0, lastDot);
				parentEntry.NameSpace = fullNameSpace.Substring(lastDot + 1);

				var grandparentEntry = TryAddNameSpace(firstPart);
				parentEntry.Parent = grandparentEntry;
			}
			else
				parentEntry.NameSpace = fullNameSpace;

			NameSpaces.Add(fullNameSpace, parentEntry);
		}

		return parentEntry;
	}

	public void Generate(DtdBinaryReader reader, StreamWriter writer)
	{
		Serializer = new DtdSerializer();
		Serializer.DeserializeClasses(reader);

		writer.WriteLine("using System;");
		writer.WriteLine("using System.Collections;");
		writer.WriteLine("using System.Collections.Generic;");
		writer.WriteLine("using System.ComponentModel;");
		writer.WriteLine();

		String baseCodeClasses = string.Empty;

		var types = Serializer._typesCache._types;

		EnclosingTypes = new List<EnclosingType>();
		for (int typeIndex = 0; typeIndex < types.Count; typeIndex++)
		{
			var node = new EnclosingType();
			node.Type = types[typeIndex];
			EnclosingTypes.Add(node);
		}

		for (int typeIndex = 0; typeIndex < types.Count; typeIndex++)
		{
			var node = EnclosingTypes[typeIndex];
			if (node.Type._enclosingType != null)
				node.Parent = EnclosingTypes[node.Type._enclosingType._index];
		}

		NameSpaces = new Dictionary<string, EnclosingType>();

		for (int typeIndex = 0; typeIndex < types.Count; typeIndex++)
		{
			var node = EnclosingTypes[typeIndex];
			// Only top-level types get a namespace parent; types in namespaces starting with
			// "System" are left without a parent and become roots of their own.
			if (node.Parent == null && node.Type != null)
			{
				var typeNameSpace = node.Type._nameSpace;
				if (typeNameSpace.StartsWith("System") == false)
					node.Parent = TryAddNameSpace(typeNameSpace);
			}
		}

		// Children of the root are the parentless nodes: outermost namespace segments, plus types
		// that have no namespace parent.
		var nameSpaces = DtdTreeNode<EnclosingType>.CreateTreeFromParents(EnclosingTypes, (child) => child.Parent);
		for (int nameSpaceIndex = 0; nameSpaceIndex < nameSpaces.Children.Count; nameSpaceIndex++)
			Generate(nameSpaces.Children[nameSpaceIndex], writer, baseCodeClasses);
	}

	private void GenerateNameSpace(DtdTreeNode<EnclosingType> node, StreamWriter writer, string prefix)
	{
		var nodeNameSpace = node.Data.NameSpace;
		if (nodeNameSpace.Length != 0)
		{
			writer.WriteLine(prefix + "namespace " + nodeNameSpace);
			writer.WriteLine(prefix + "{");
		}
		for (var childIndex = 0; childIndex != node.Children.Count; childIndex++)
			Generate(node.Children[childIndex], writer, prefix + (nodeNameSpace.Length != 0 ? "\t" : ""));

		if (nodeNameSpace.Length != 0)
			writer.WriteLine(prefix + "}");
	}

	private void GenerateEnumeration(DtdTreeNode<EnclosingType> node, StreamWriter writer, string prefix)
	{
		var type = node.Data.Type;
		writer.WriteLine(prefix + "public enum " + type._name);
		writer.WriteLine(prefix + "{");
		for (int fieldIndex = 0; fieldIndex < type._fields.Count; fieldIndex++)
		{
			var field = type._fields[fieldIndex];
			writer.WriteLine(prefix + "\t" + field._name + " = " + field._defaultValue.ToString() + ",");
		}
		writer.WriteLine(prefix + "}");
	}

	private void GenerateClass(DtdTreeNode<EnclosingType> node, StreamWriter writer, string prefix)
	{
		var type = node.Data.Type;
		var parentNameText = type._parentType != null ? " : " + GetTypeName(type._parentType, node) : string.Empty;
		var typeName = GetTypeName(type, node);

		var typeDef = "public ";
		typeDef += type.IsInterface ? "interface" : type.IsStruct ? "struct" : "class";
		typeDef += " " + typeName + parentNameText;

		for (int interfaceTypeIndex = 0; interfaceTypeIndex != type._interfaces.Count; interfaceTypeIndex++)
		{
			if (interfaceTypeIndex == 0)
				typeDef += type._parentType != null ? ", " : " : ";
			else
				typeDef += ", ";

			typeDef += GetTypeName(type._interfaces[interfaceTypeIndex], node);
		}

		// The attribute is put on its own line, and the prefix is written again after the line
		// break so the declaration keeps its indentation.
		if (type.IsStruct)
			typeDef = "[TypeConverter(typeof(ValueTypeTypeConverter))]\r\n" + prefix + typeDef;

		writer.WriteLine(prefix + typeDef);
		writer.WriteLine(prefix + "{");
		#region CLASSES
		for (var childIndex = 0; childIndex < node.Children.Count; childIndex++)
			Generate(node.Children[childIndex], writer, prefix + "\t");
		#endregion

		#region MEMBERS
		for (var fieldIndex = 0; fieldIndex < type._fields.Count; fieldIndex++)
		{
			var field = type._fields[fieldIndex];
			string fieldTypeText = GetTypeName(field._type, node);
			writer.WriteLine(prefix + "\tpublic " + fieldTypeText + " " + field._name + ";");

			// Each field is emitted twice: as a public field, and as a property marked with the
			// GeneratedProperty attribute that reads and writes that field.
			var name = DtdTools.GetPropertyName(field._name);
			var attribute = "[" + GeneratedProperty + "] ";
			var property = attribute + "public " + fieldTypeText + " " + name;
			property = property + " { get { return " + field._name + "; } set { " + field._name + " = value; }}";
			writer.WriteLine(prefix + "\t" + property);

			writer.WriteLine();
		}
		#endregion

		writer.WriteLine(prefix + "}");
	}

	private void Generate(DtdTreeNode<EnclosingType> node, StreamWriter writer, string prefix)
	{
		if (node.Data.Type == null)
		{
			GenerateNameSpace(node, writer, prefix);
			return;
		}

		var type = node.Data.Type;

		string assemblyAttribute = "[DtdSourceAssembly(\"" + type._assembly + "\")]";

		// Types the binder can already resolve, by bind data or by name, are not regenerated; open
		// generic parameters and generic types that have no generic parameters are skipped as
		// well.
		if ((type._bindData != null) && (Serializer.Binder.FindType(type._bindData) != null))
			return;

		if (type._bindName == DtdBinder.EnumerationName)
		{
			writer.WriteLine(prefix + assemblyAttribute);
			GenerateEnumeration(node, writer, prefix);
			return;
		}

		if (Serializer.Binder.FindDtdTypeByName(type._bindName) != null)
			return;

		if (type.IsGenericParameter)
			return;

		if (type.IsGeneric && type.HasGenericParameters == false)
			return;

		writer.WriteLine(prefix + assemblyAttribute);
		GenerateClass(node, writer, prefix);
	}

	private string GetTypeName(DtdType type, DtdTreeNode<EnclosingType> enclosingTypeNode)
	{
		var result = type._name;

		// Generic arguments are named through recursion with the same scope, so List of Foo yields
		// "List<Foo>".
		if (type._subTypes.Count != 0)
		{
			result += "<";
			for (int genTypeIndex = 0; genTypeIndex != type._subTypes.Count; genTypeIndex++)
			{
				var genType = type._subTypes[genTypeIndex];
				result += GetTypeName(genType, enclosingTypeNode);

				if (genTypeIndex != type._subTypes.Count - 1)
					result += ", ";
			}
			result += ">";
		}

		var nameSpace = EnclosingTypes[type._index];
		nameSpace = nameSpace.Parent;

		// Walks outward from the type's parent and prepends each name until it reaches a scope
		// that contains the node being written. For example, C nested in B inside namespace N
		// comes out as "B.C" when referenced from another type in N, and as "C" from inside B.
		while (nameSpace != null)
		{
			var tempEntry = enclosingTypeNode;
			bool hasName = false;
			while (tempEntry != null && tempEntry.Data != null)
			{
				if (tempEntry.Data == nameSpace)
				{
					hasName = true;
					break;
				}
				tempEntry = tempEntry.Parent;
			}

			if (hasName)
				break;

			var nameSpaceName = nameSpace.Type != null ? nameSpace.Type._name : nameSpace.NameSpace;
			if (nameSpaceName.Length != 0)
				result = nameSpaceName + "." + result;

			nameSpace = nameSpace.Parent;
		}

		return result;
	}
}
}
