/*
 * Declares the serializer contract that ISerializable objects drive. There is one ref-based
 * overload per supported type, so the same call either writes the caller's value or, when reading,
 * assigns a new one into it. Each call names its value with a string key, and containers come in
 * array, List and string-keyed Dictionary forms. IVersionable exposes a data version byte held by
 * the serializer, and parentDataVersion is handed down to nested objects. In TextDecoder, Open
 * must succeed before any Serialize call, and Close ends the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Serialization {
    /// <summary>
    /// Lets the object being serialized ask which data version the serializer is using; TextDecoder
    /// reports the version it read during Open.
    /// </summary>
    public interface IVersionable {
        byte GetCurrentVersion();
    }

    /// <summary>
    /// Serializable interface is concerned only by serialization
    /// </summary>
    public interface ISerializer : IVersionable {
        // =========================================================================
        // METHODS
        // =========================================================================
        bool    IsReading(); // Is the serializer reading data?
	    /// <summary>
	    /// IsReading and IsWriting let a single ISerializable.Serialize method branch on direction;
	    /// TextDecoder answers true and false respectively.
	    /// </summary>
	    bool    IsWriting(); // Is the serializer writing data?

        /// <summary>
        /// In TextDecoder, Open returns false when a session is already open, and Close ends the
        /// session and may be called again without effect.
        /// </summary>
        bool Open();
        void Close();

        // =========================================================================
        // PRIMITIVES
        // =========================================================================
        
        void Serialize(ref byte val, string key);
        /// <summary>
        /// When reading, array and List overloads may replace or refill the caller's container,
        /// which is why they take it by ref.
        /// </summary>
        void Serialize(ref byte[] array, string key);
        void Serialize(ref List<byte> list, string key);
        /// <summary>
        /// Dictionaries are keyed by string only; TextDecoder reads each entry as a name line
        /// followed by a value line.
        /// </summary>
        void Serialize(ref Dictionary<string, byte> map, string key);

        void Serialize(ref bool val, string key);
        void Serialize(ref bool[] array, string key);
        void Serialize(ref List<bool> list, string key);
        void Serialize(ref Dictionary<string, bool> map, string key);

        void Serialize(ref uint val, string key);
        void Serialize(ref uint[] array, string key);
        void Serialize(ref List<uint> list, string key);
        void Serialize(ref Dictionary<string, uint> map, string key);
        
        void Serialize(ref int val, string key);
        void Serialize(ref int[] array, string key);
        void Serialize(ref List<int> list, string key);
        void Serialize(ref Dictionary<string, int> map, string key);

        void Serialize(ref long val, string key);
        void Serialize(ref long[] array, string key);
        void Serialize(ref List<long> list, string key);
        void Serialize(ref Dictionary<string, long> map, string key);

        void Serialize(ref float val, string key);
        void Serialize(ref float[] array, string key);
        void Serialize(ref List<float> list, string key);
        void Serialize(ref Dictionary<string, float> map, string key);

        void Serialize(ref double val, string key);
        void Serialize(ref double[] array, string key);
        void Serialize(ref List<double> list, string key);
        void Serialize(ref Dictionary<string, double> map, string key);

        void Serialize(ref string val, string key);
        void Serialize(ref string[] array, string key);
        void Serialize(ref List<string> list, string key);
        void Serialize(ref Dictionary<string, string> map, string key);

        // =========================================================================
        // UNITY STUFF
        // =========================================================================
        void Serialize(ref Vector2 val, string key);
        /// <summary>
        /// The Unity vector and quaternion overloads follow the same single, array, list and
        /// dictionary pattern as the primitives.
        /// </summary>
        void Serialize(ref Vector2[] array, string key);
        void Serialize(ref List<Vector2> list, string key);
        void Serialize(ref Dictionary<string, Vector2> map, string key);

        void Serialize(ref Vector3 val, string key);
        void Serialize(ref Vector3[] array, string key);
        void Serialize(ref List<Vector3> list, string key);
        void Serialize(ref Dictionary<string, Vector3> map, string key);

        void Serialize(ref Quaternion val, string key);
        void Serialize(ref Quaternion[] array, string key);
        void Serialize(ref List<Quaternion> list, string key);
        void Serialize(ref Dictionary<string, Quaternion> map, string key);


        // =========================================================================
        // SERIALIZABLE
        // =========================================================================
        void SerializeObject  <T>(ref T val, string key, byte parentDataVersion = 0) where T : ISerializable;
        /// <summary>
        /// The new() constraint lets a reader create collection elements itself; the single-object
        /// form has no such constraint, so its value must already exist before the call.
        /// </summary>
        void SerializeObjects <T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ISerializable, new();
        void SerializeObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ISerializable, new();
        void SerializeObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ISerializable, new();
        /// <summary>
        /// The span overloads take no count from the data; TextDecoder rejects byte spans and fills
        /// character spans directly from the text.
        /// </summary>
        void Serialize(ref Span<byte> val, string key);
        void Serialize(ref Span<char> val, string key);

        // =========================================================================
        // SCRIPTABLE OBJECTS
        // =========================================================================
        void SerializeScriptableObjects<T>(ref T[] array, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new();
        /// <summary>
        /// ScriptableObject collections have their own overloads because their elements are created
        /// with ScriptableObject.CreateInstance rather than with new T.
        /// </summary>
        void SerializeScriptableObjects<T>(ref List<T> list, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new();
        void SerializeScriptableObjects<T>(ref Dictionary<string, T> map, string key, byte parentDataVersion = 0) where T : ScriptableObject, ISerializable, new();
    }
}
