/*
 * Holds a list of UnityEngine.Object assets of one element type and exposes them by index, by
 * reference search and by GUID. GUID lookups go through a hash map from GUID to list index. A
 * dictionary keyed by old unique ids answers whether an old id is known. GenerateJSON runs the
 * subclass's Serialize against an indented JsonEncoder inside a root object and writes the text to
 * a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Drasario.Serialization;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
#pragma warning disable CS4014

namespace Drasario.Common
{
    public abstract class SerializableAssetLibrary<T_element> : SerializableAssetLibrary
        where T_element : UnityEngine.Object
    {
        public override int Count => SerializableElements.Count;

        /// <summary>
        /// Serialized with the asset, so a path passed to GenerateJSON stays the default for later
        /// exports. Relative paths resolve against the process's current directory.
        /// </summary>
        [SerializeField]
        protected string _JSONOutputPath;

        private System.Collections.Generic.List<T_element> _elements = new System.Collections.Generic.List<T_element>();

        /// <summary>
        /// Yields the private list field's name as a string, so name-based lookups of the list
        /// follow renames.
        /// </summary>
        public override string SerializableElementsListName => nameof(_elements);

        public System.Collections.Generic.List<T_element> SerializableElements
        {
            get => _elements;
            set => _elements = value;
        }

        private Dictionary<Engine3UniqueId, DrasarioGUID> _uniqueIdToGuid = new Dictionary<Engine3UniqueId, DrasarioGUID>();
        private Unity.Collections.LowLevel.Unsafe.UnsafeHashMap<DrasarioGUID, int> _guidToIndex;
        private bool _needIndirectionUpdate;

        public virtual void Initialize()
        {
        }

        public virtual string GetName()
        {
            return "defaultLibName";
        }

        /// <summary>
        /// Linear search using UnityEngine.Object equality. Returns the first matching index, or -1
        /// when nothing matches.
        /// </summary>
        public int GetElementIndex(T_element element)
        {
            for (int i = 0, contentCount = SerializableElements.Count; i < contentCount; i++)
            {
                if (SerializableElements[i] == element)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// An empty path reuses the stored one. The encoder's text is written in one call,
        /// overwriting any existing file at the full path.
        /// </summary>
        public override void GenerateJSON(string path = "")
        {
            if (path != string.Empty)
                _JSONOutputPath = path;

            string fullPath = System.IO.Path.GetFullPath(_JSONOutputPath);

            JsonEncoder jsonEncoder = new JsonEncoder();
            jsonEncoder.WithIndent = true;
            jsonEncoder.Open();

            {
                jsonEncoder.BeginRootObject();
                {
                    Serialize(jsonEncoder);
                }
                jsonEncoder.EndRootObject();
            }

            jsonEncoder.Close();

            System.IO.File.WriteAllText(fullPath, jsonEncoder.ToString());
            IDrasarioLogger.Log<SerializableLibraryTag>(GetType().Name, "JSON file exported to: " + fullPath);
        }

        public override UnityEngine.Object GetElementAtIndex(int i)
        {
            return SerializableElements[i];
        }

        /// <summary>
        /// A found GUID yields its list index and true. A miss sets index to -1 and returns false.
        /// </summary>
        public override bool TryGetItemIndexFromGUID(in DrasarioGUID guid, out int index)
        {
            
            if (!_guidToIndex.TryGetValue(guid, out index))            
                index = -1;

            return index != -1;
        }
        
        public override UnityEngine.Object FindItemFromUniqueId(Engine3UniqueId uniqueId)
        {
            int idx = -1;            
            if (idx != -1)
            {
                return SerializableElements[idx];
            }

            return null;
        }

        public override bool HasItemForOldUniqueId(Engine3UniqueId uniqueId)
        {
            if (_uniqueIdToGuid.ContainsKey(uniqueId))
                return true;

            return false;
        }

        private BaseSerializableLibrary _oldLibrary;

        public override void CopyData(BaseSerializableLibrary serializableLibrary)
        {
            _oldLibrary = serializableLibrary;
        }

        /// <summary>
        /// Sealed so subclasses handle only the typed overload. An object of another type arrives
        /// there as null.
        /// </summary>
        public sealed override void Add(UnityEngine.Object newElement, Engine3UniqueId oldUniqueId)
        {        
            Add(newElement as T_element, oldUniqueId);
        }

        public override void RebuildAssetList()
        {
            
        }
    }
}
