/*
 * Lets a binary serializer handle BitArray and several Unity value types. SupportsType lists the
 * handled types, Serialize picks a private writer from the value's runtime type, and Deserialize
 * picks the matching reader from the requested type. Each reader consumes values in exactly the
 * order its writer emits them. A lone Keyframe is refused in both directions, because keyframes
 * are only stored inside an AnimationCurve.
 */
using System;
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Common
{
    public class SerializationTypeSurrogate : IFastSerializationTypeSurrogate
    {
        /// <summary>
        /// The BitArray, Vector3, Quaternion and Matrix4x4 pairs delegate to those types' own
        /// Serialize and Deserialize members, so their byte layout is defined there.
        /// </summary>
        private void SerializeBitArray(SerializationWriter writer, BitArray value)
        {
            value.Serialize(writer);
        }

        private BitArray DeserializeBitArray(SerializationReader reader)
        {
            BitArray result = default;
            result.Deserialize(reader);
            return result;
        }

        private void SerializeVector3(SerializationWriter writer, Vector3 value)
        {
            value.Serialize(writer);
        }

        private Vector3 DeserializeVector3(SerializationReader reader)
        {
            Vector3 result = default;
            result.Deserialize(reader);
            return result;
        }

        private void SerializeQuaternion(SerializationWriter writer, Quaternion value)
        {
            value.Serialize(writer);
        }

        private Quaternion DeserializeQuaternion(SerializationReader reader)
        {
            Quaternion result = default;
            result.Deserialize(reader);
            return result;
        }

        private void SerializeMatrix4x4(SerializationWriter writer, Matrix4x4 value)
        {
            value.Serialize(writer);
        }

        private Matrix4x4 DeserializeMatrix4x4(SerializationReader reader)
        {
            Matrix4x4 result = default;
            result.Deserialize(reader);
            return result;
        }

        /// <summary>
        /// Layout: the key count as an int, then each keyframe, then the post and pre wrap modes.
        /// Example: a two-key curve is written as 2, key 0's five fields, key 1's five fields, then
        /// the two wrap bytes.
        /// </summary>
        private void SerializeCurve(SerializationWriter writer, AnimationCurve value)
        {
            writer.Write(value.length);

            for (int k = 0; k < value.keys.Length; ++k)
            { 
                SerializeCurveKeyframe(writer, k, value);
            }

            // WrapMode is narrowed to one byte on write and widened back through int on read.
            writer.Write((byte)value.postWrapMode);
            writer.Write((byte)value.preWrapMode);
        }

        /// <summary>
        /// The key count read first drives the loop, and keys are added one by one with AddKey. The
        /// wrap modes are then read post first to match the writer.
        /// </summary>
        private AnimationCurve DeserializeCurve(SerializationReader reader)
        {
            AnimationCurve deserializedCurve = new AnimationCurve();

            int len = reader.ReadInt32();

            for(int i=0; i<len; ++i)
            {
                Keyframe key = DeserializeCurveKeyframe(reader);
                deserializedCurve.AddKey(key);
            }

            deserializedCurve.postWrapMode = (WrapMode)(int)reader.ReadByte();
            deserializedCurve.preWrapMode = (WrapMode)(int)reader.ReadByte();

            return deserializedCurve;
        }

        /// <summary>
        /// Five fields per key: in tangent, out tangent, tangent mode, time and value. Weights and
        /// weighted mode are not stored.
        /// </summary>
        private void SerializeCurveKeyframe(SerializationWriter writer, int keyFrameIndex, AnimationCurve curve)
        {
            Keyframe key = curve.keys[keyFrameIndex];

            writer.Write(key.inTangent);
            writer.Write(key.outTangent);
            writer.Write(key.tangentMode);
            writer.Write(key.time);
            writer.Write(key.value);
        }

        /// <summary>
        /// Object initializer assignments run top to bottom, so the reads follow the writer's field
        /// order. The unstored weight fields keep the struct defaults.
        /// </summary>
        private Keyframe DeserializeCurveKeyframe(SerializationReader reader)
        {
            Keyframe deserializedKeyFrame = new Keyframe
            {
                inTangent = reader.ReadSingle(),
                outTangent = reader.ReadSingle(),
                tangentMode = reader.ReadInt32(),
                time = reader.ReadSingle(),
                value = reader.ReadSingle()
            };

            return deserializedKeyFrame;
        }
        /// <summary>
        /// The normal goes through WriteObject and the distance is written as a float, and the
        /// reader takes them in that order.
        /// </summary>
        private void SerializePlane(SerializationWriter writer, Plane value)
        {
            writer.WriteObject(value.normal);
            writer.Write(value.distance);
        }

        /// <summary>
        /// The unboxing cast throws InvalidCastException if the next object in the stream is not a
        /// Vector3.
        /// </summary>
        private Plane DeserializePlane(SerializationReader reader)
        {
            Plane deserializedPlane = new Plane();

            deserializedPlane.normal = (Vector3)reader.ReadObject();
            deserializedPlane.distance = reader.ReadSingle();
            
            return deserializedPlane;
        }

        /// <summary>
        /// Stores center, then size. Extents are not written because the size setter restores them
        /// on read.
        /// </summary>
        private void SerializeBounds(SerializationWriter writer, Bounds value)
        {
            writer.WriteObject(value.center);
            writer.WriteObject(value.size);
        }

        private Bounds DeserializeBounds(SerializationReader reader)
        {
            Bounds deserializedBounds = new Bounds();

            deserializedBounds.center = (Vector3)reader.ReadObject();
            deserializedBounds.size = (Vector3)reader.ReadObject();

            return deserializedBounds;
        }


        #region IFastSerializationtTypeSurrogate implementation


        /// <summary>
        /// Keyframe is listed so it gets routed here, where both Serialize and Deserialize throw
        /// instead of handling it.
        /// </summary>
        public bool SupportsType(Type type)
        {
            return type == typeof(BitArray)
                || type == typeof(UnityEngine.Vector3)
                || type == typeof(UnityEngine.Quaternion)
                || type == typeof(UnityEngine.Matrix4x4)
                || type == typeof(AnimationCurve)
                || type == typeof(Keyframe)
                || type == typeof(UnityEngine.Plane)
                || type == typeof(UnityEngine.Bounds);
        }

        /// <summary>
        /// Matches the exact runtime type, so an unlisted type falls through and nothing is
        /// written. A null value throws on GetType.
        /// </summary>
        public void Serialize(SerializationWriter writer, object value)
        {
            Type valueType = value.GetType();
            if (valueType == typeof(BitArray))
            {
                SerializeBitArray(writer, (BitArray)value);
            }
            else if (valueType == typeof(UnityEngine.Vector3))
            {
                SerializeVector3(writer, (UnityEngine.Vector3)value);
            }
            else if(valueType == typeof(UnityEngine.Quaternion))
            {
                SerializeQuaternion(writer, (UnityEngine.Quaternion)value);
            }
            else if(valueType == typeof(UnityEngine.Matrix4x4))
            {
                SerializeMatrix4x4(writer, (Matrix4x4)value);
            }
            else if (valueType == typeof(AnimationCurve))
            {
                SerializeCurve(writer, (AnimationCurve)value);
            }
            else if (valueType == typeof(Keyframe))
            {
                throw new System.Exception(" Trying to serialize a KeyFrame without an AnimationCurve.");
            }
            else if(valueType == typeof(UnityEngine.Plane))
            {
                SerializePlane(writer, (UnityEngine.Plane)value);
            }
            else if(valueType == typeof(UnityEngine.Bounds))
            {
                SerializeBounds(writer, (UnityEngine.Bounds)value);
            }
        }

        /// <summary>
        /// Dispatches on the requested type, not on anything in the stream. An unsupported type
        /// returns null without reading.
        /// </summary>
        public object Deserialize(SerializationReader reader, Type type)
        {
            if (type == typeof(BitArray))
            {
                return DeserializeBitArray(reader);
            }
            else if (type == typeof(UnityEngine.Vector3))
            {
                return DeserializeVector3(reader);
            }
            else if (type == typeof(UnityEngine.Quaternion))
            {
                return DeserializeQuaternion(reader);
            }
            else if (type == typeof(UnityEngine.Matrix4x4))
            {
                return DeserializeMatrix4x4(reader);
            }
            else if (type == typeof(AnimationCurve))
            {
                return DeserializeCurve(reader);
            }
            else if (type == typeof(Keyframe))
            {
                throw new System.Exception(" Trying to deserialize a KeyFrame without an AnimationCurve.");
            }
            else if(type == typeof(UnityEngine.Plane))
            {
                return DeserializePlane(reader);
            }
            else if(type == typeof(UnityEngine.Bounds))
            {
                return DeserializeBounds(reader);
            }

            return null;
        }

        #endregion
    }
}
