/*
 * Extends the common C# binder so Unity value types and byte lists get their own handlers, and
 * UnityEngine.Object references are stored as integer indexes into the owning UnityDtdSerializer's
 * UnityObjects list. The constructor registers the built-in types, then raises BindEvent so
 * subscribers can add more. While writing, a reference-keyed map gives each distinct object one
 * index, and reading looks indexes up in the same list, so writer and reader must share its
 * contents and order, as Clone does. Field filtering depends on flags fixed at construction.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Drasario.Dtd
{
	public class UnityDtdBinder : Drasario.Common.DtdCSharpBinder
	{
		public delegate void BindDelegate(UnityDtdBinder binder);
		
		private static BindDelegate _bindEvent;
		public static event BindDelegate BindEvent
		{
			// Removing first means adding the same handler twice leaves it subscribed once.
			add { _bindEvent -= value; _bindEvent += value; }
			remove { _bindEvent -= value; }
		}

		private Dictionary<object, int> _unityObjectsIndexes;

		private bool _buildMode;
		public bool BuildMode { get { return _buildMode; } }

		private bool _inGameEditor;
		public bool InGameEditor { get { return _inGameEditor; } }

		private bool _undoRedo;
		public bool UndoRedo { get { return _undoRedo; } }

		private int _version;
		override public int Version { get { return _version; } }


		public UnityDtdBinder(bool buildMode, bool inGameEditor, int version, bool undoRedo) : base()
		{
			_buildMode = buildMode;
			_inGameEditor = inGameEditor;
			_version = version;
			_undoRedo = undoRedo;
			// Keyed by reference, so two distinct objects that Equals calls equal still get
			// separate indexes.
			_unityObjectsIndexes = new Dictionary<object, int>(new Drasario.Common.DtdObjectReferenceEqualityComparer<object>());


			AddBounds();
			AddAnimationCurve();
			AddVector2();
			AddVector3();
			AddVector4();
			AddMatrix4x4();
			
			// Subscribers see a binder that already holds the built-in types.
			if (_bindEvent != null)
				_bindEvent(this);
		}

		/// <summary>
		/// Serialize calls this along with clearing the object list, so indexes restart at 0 for
		/// each run.
		/// </summary>
		public void ClearUnityObjects()
		{
			_unityObjectsIndexes.Clear();
		}

		override public void AddListType() { AddListByteOptimized(); AddListVector4(); base.AddListType(); }
		public void AddListByteOptimized()
		{
			// Writes the count then the raw bytes, so [7, 8] becomes the int 2 followed by two
			// bytes; the skipper reads the same count and discards that many bytes.
			AddType("List<byte>", typeof(List<byte>),
				delegate(Drasario.Common.DtdBinaryWriter stream, Drasario.Common.DtdType type, object data)
				{
					List<byte> l = data as List<byte>;
					stream.Write(l.Count);
					stream.Write(l.ToArray());
				},
				delegate(Drasario.Common.DtdBinaryReader stream, Drasario.Common.DtdType type, ref object data)
				{
					List<byte> l = data as List<byte>;
					int count = stream.ReadInt32();
					// The list is cleared before its capacity is set, since a capacity below the
					// items it holds throws. The count is taken from the stream, so a bad count
					// fails here or in ReadBytes.
					l.Clear();
					l.Capacity = count;
					l.AddRange(stream.ReadBytes(count));
					data = l;
				},
				delegate(Drasario.Common.DtdBinaryReader stream, Drasario.Common.DtdType type)
				{
					int count = stream.ReadInt32();
					stream.ReadBytes(count);
				},
				null);
		}

		public override bool IterativeSerializationEnabled
		{
			get { return true; }
		}

		#region References

		/// <summary>
		/// A BindData that is not a Type gives null, which IsAssignableFrom rejects, so such types
		/// fall through to the base writer.
		/// </summary>
		public override Drasario.Common.DtdWriteInstance GetReferenceWriter(Drasario.Common.DtdType dtdType)
		{
			Type type = dtdType.BindData as Type;

			if (typeof(UnityEngine.Object).IsAssignableFrom(type))
				return WriteUnityReference;
			else
				return base.GetReferenceWriter(dtdType);
		}

		public override Drasario.Common.DtdReadInstance GetReferenceReader(Drasario.Common.DtdType dtdType)
		{
			Type type = dtdType.BindData as Type;

			if (typeof(UnityEngine.Object).IsAssignableFrom(type))
				return ReadUnityReference;
			else
				return base.GetReferenceReader(dtdType);
		}

		public override Drasario.Common.DtdSkipInstance GetReferenceSkiper(Drasario.Common.DtdType dtdType)
		{
			Type type = dtdType.BindData as Type;

			if (typeof(UnityEngine.Object).IsAssignableFrom(type))
				return SkipUnityReference;
			else
				return base.GetReferenceSkiper(dtdType);
		}

		/// <summary>
		/// Null writes -1; an unseen object is appended to UnityObjects and keeps that position.
		/// Writing A, B, A gives indexes 0, 1, 0 and the list [A, B].
		/// </summary>
		public void WriteUnityReference(Drasario.Common.DtdBinaryWriter stream, Drasario.Common.DtdType type, object data)
		{
			UnityDtdSerializer serializer = Serializer as UnityDtdSerializer;
			int index;
			if (data == null)
			{
				index = -1;
			}
			else if (!_unityObjectsIndexes.TryGetValue(data, out index))
			{
				index = serializer.UnityObjects.Count;
				serializer.UnityObjects.Add(data as UnityEngine.Object);
				_unityObjectsIndexes.Add(data, index);
			}
			stream.Write(index);
		}

		/// <summary>
		/// An entry that is null or not assignable to the field's bound type reads as null rather
		/// than failing.
		/// </summary>
		public void ReadUnityReference(Drasario.Common.DtdBinaryReader stream, Drasario.Common.DtdType type, ref object data)
		{
			UnityDtdSerializer serializer = Serializer as UnityDtdSerializer;
			int index = stream.ReadInt32();

			if (index != -1)
			{
				object unityObject = serializer.UnityObjects[index];

				if (unityObject == null || !((Type)type.BindData).IsAssignableFrom(unityObject.GetType()))
				{
					data = null;
				}
				else
				{
					data = unityObject;
				}
			}
			else
			{
				data = null;
			}
		}
		
		public void SkipUnityReference(Drasario.Common.DtdBinaryReader stream, Drasario.Common.DtdType type)
		{
			int index = stream.ReadInt32();
		}
		#endregion


		override public void CheckComposeTypeName(Drasario.Common.DtdType type) { if (!type.IsGeneric) base.CheckComposeTypeName(type); }


		/// <summary>
		/// With BuildMode on and InGameEditor off, writing drops fields marked
		/// DtdEditorSerializeField or DtdEditorSerializeFieldNotInBuild; with InGameEditor on, only
		/// the latter are dropped. Reads ignore these marks, while DtdDontUndoRedo fields are
		/// skipped both ways whenever UndoRedo is set.
		/// </summary>
		override public bool IsSerializable(Drasario.Common.DtdField field, bool read)
		{
			if (!base.IsSerializable(field, read))
				return false;

			FieldInfo fieldInfo = field.BindData as FieldInfo;

			if (UndoRedo && fieldInfo.IsDefined(typeof(DtdDontUndoRedo), true))
				return false;

			if (!read && BuildMode)
			{
				if (fieldInfo.IsDefined(typeof(DtdEditorSerializeFieldNotInBuild), true))
					return false;
				if (!InGameEditor && fieldInfo.IsDefined(typeof(DtdEditorSerializeField), true))
					return false;		
			}

			return true;
		}
	}
}
