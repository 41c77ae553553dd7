/*
 * Defines the library contract as a ScriptableObject, plus a generic implementation that keeps a
 * Unity-serialized list of plain element objects. Elements carry a unique id and a name. The
 * library creates, finds and replaces them by index, serializes the whole list through an
 * ISerializer under the name from GetName, and exports that same serialization to a JSON file.
 * Unique ids are requested asynchronously per element, and an element keeps its current id when
 * the request returns an unusable one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Drasario.Serialization;
using Random = UnityEngine.Random;

#pragma warning disable 4014
namespace Drasario.Common
{
    public abstract class BaseSerializableLibrary : ScriptableObject, ISerializable
    {
        #region Editor functionality

        public bool IsConverting { get; internal set; }

        private bool _isConverting;

        /// <summary>
        /// The default refuses conversion: it logs an error and returns null, so callers must
        /// handle null unless a subclass overrides it.
        /// </summary>
        public virtual SerializableAssetLibrary ConvertToAssetLibrary()
        {
            IDrasarioLogger.LogError<ILoggerTag>(GetType().Name, "Library conversion not yet implemented flor library" + name + "(" + GetType() + ")");
            return null;
        }

        #endregion // Editor functionality

        public abstract int Count { get; }

        public abstract void GenerateElementUniqueIdAsync(int elementIndex, System.Action action);
        public abstract int GetElementIndex(SerializableLibraryElement element);
        public abstract SerializableLibraryElement GetElementAtIndex(int i);
        public abstract SerializableLibraryElement CreateElementAtIndex(int elementIndex);
        public abstract void Serialize(ISerializer serializer, byte parentDataVersion = 0);
        public abstract void Reset();
        public abstract void GenerateJSON(string path = "");
    }

    public abstract class SerializableLibrary<T> : BaseSerializableLibrary where T : SerializableLibraryElement, new()
    {
        public const string ELEMENT_LIST_NAME = nameof(_serializableElements);

        [SerializeField]
        protected string _JSONOutputPath;

        public override int Count => _serializableElements.Count;

        [SerializeField]
        private List<T> _serializableElements = new List<T>();

        [SerializeField]
        private SerializableAssetLibrary _assetLibrary;        
        public List<T> SerializableElements { 
            get => _serializableElements;
            set => _serializableElements = value;
        }

        public SerializableAssetLibrary AssetLibrary => _assetLibrary;
        
        public override int GetElementIndex(SerializableLibraryElement element)
        {
            for (int i = 0, contentCount = _serializableElements.Count; i < contentCount; i++)
            {
                if (ReferenceEquals(_serializableElements[i], element))
                {
                    return i;
                }
            }

            return -1;
        }

        public override SerializableLibraryElement GetElementAtIndex(int i)
        {
            return _serializableElements[i];
        }

        /// <summary>
        /// Indexes outside 0..Count-1 append instead of replacing. Example: with three elements,
        /// index 5 or -1 adds the new element at index 3, while index 1 replaces the element there.
        /// </summary>
        public override SerializableLibraryElement CreateElementAtIndex(int elementIndex)
        {
            T newElem = new T();
            if (elementIndex < 0 || elementIndex >= _serializableElements.Count)
            {
                _serializableElements.Add(newElem);
            }
            else
            {
                _serializableElements[elementIndex] = newElem;
            }

            return newElem;
        }

        /// <summary>
        /// On read, the list is swapped for a new empty one before SerializeObjects fills it, so
        /// loaded elements replace the existing ones rather than join them. The list is labelled
        /// with GetName() in both directions.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            if (serializer.IsReading())
            {
                _serializableElements = new List<T>();
            }

            serializer.SerializeObjects(ref _serializableElements, GetName());
        }

        /// <summary>
        /// This is async void, so callers cannot await it. The callback runs only after the
        /// element's id request has finished.
        /// </summary>
        public override async void GenerateElementUniqueIdAsync(int elementIndex, Action action)
        {
            await GenerateElementUniqueIdAsync(elementIndex);
            action();
        }

        /// <summary>
        /// Writes to the stored path as given and resolves it to a full path only for the log
        /// message.
        /// </summary>
        public override void GenerateJSON(string path = "")
        {
            if (path != string.Empty) _JSONOutputPath = path;
           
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

            File.WriteAllText(_JSONOutputPath, jsonEncoder.ToString());
            IDrasarioLogger.Log<SerializableLibraryTag>(GetType().Name, "JSON file exported to: " + Path.GetFullPath(_JSONOutputPath));
        }

        /// <summary>
        /// An out-of-range index throws from the list indexer before any request is made.
        /// </summary>
        public async Task GenerateElementUniqueIdAsync(int elementIndex)
        {
            await (GetElementAtIndex(elementIndex)).GenerateUniqueIdAsync();
        }

        public virtual string GetName()
        {
            return "defaultLibName";
        }
    }


    [System.Serializable]
    public class SerializableLibraryElement : ISerializableLibraryElement, ISerializable, IEngine3Unique
    {
        /// <summary>
        /// Stays NeedsRegistration until GenerateUniqueIdAsync stores an issued id.
        /// </summary>
        [SerializeField]
        private Engine3UniqueId _uniqueId = Engine3UniqueId.NeedsRegistration;
        
        [SerializeField]
        private string _name = string.Empty;

        /// <summary>
        /// Not part of the ISerializer output. Only Unity's own field serialization keeps it.
        /// </summary>
        [SerializeField]
        private string _libraryGUID = string.Empty;

        public Engine3UniqueId UniqueId => _uniqueId;

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public string LibraryGUID
        {
            get => _libraryGUID;
            set => _libraryGUID = value;
        }

        /// <summary>
        /// Writes the id under "uniqueId" and the name under "Name". Subclasses that override this
        /// keep those two fields only if they call the base.
        /// </summary>
        public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            UniqueId.Serialize(serializer, "uniqueId");
            serializer.Serialize(ref _name, "Name");
        }

        /// <summary>
        /// Invalid and NeedsRegistration results are discarded, leaving the current id in place.
        /// </summary>
        public async Task GenerateUniqueIdAsync()
        {
            Engine3UniqueId uniqueId = await Engine3UniqueId.RequestUniqueId();
            if (uniqueId == Engine3UniqueId.Invalid || uniqueId == Engine3UniqueId.NeedsRegistration)
            {
                return;
            }

            _uniqueId = uniqueId;
        }

        /// <summary>
        /// Shows the unique id, not the name.
        /// </summary>
        public override string ToString()
        {
            return _uniqueId.ToString();
        }
    }
}
