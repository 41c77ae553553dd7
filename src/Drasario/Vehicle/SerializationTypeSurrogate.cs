/*
 * Lets the fast serializer read LinearMotionData through a surrogate. Init adds one instance to
 * SerializationWriter.TypeSurrogates. Deserialize builds a new LinearMotionData and fills it from
 * the reader, returning null for other types or when reading throws.
 */
using Drasario.Serialization;
using System;
using UniRx;

namespace Drasario.Vehicle
{
    public class SerializationTypeSurrogate : IFastSerializationTypeSurrogate
    {
        public static void Init()
        {
            // Matching on the exact runtime type makes repeated Init calls add at most one
            // instance.
            foreach(IFastSerializationTypeSurrogate typeSurrogate in SerializationWriter.TypeSurrogates)
            {
                if (typeSurrogate.GetType() == typeof(SerializationTypeSurrogate))
                {
                    return;
                }
            }

            SerializationTypeSurrogate serializationTypeSurrogate = new SerializationTypeSurrogate();
            SerializationWriter.TypeSurrogates.Add(serializationTypeSurrogate);
        }

        private LinearMotionData DeserializeLinearMotionData(SerializationReader reader)
        {
            LinearMotionData linearMotionData = new LinearMotionData();
            linearMotionData.Deserialize(reader);
            return linearMotionData;
        }

        public bool SupportsType(Type type)
        {
            // Only LinearMotionData is claimed, so other types never reach this surrogate's
            // Deserialize.
            return type == typeof(LinearMotionData);
        }
        public void Serialize(SerializationWriter writer, object value)
        {

        }
        public object Deserialize(SerializationReader reader, Type type)
        {
            int currentIndex = reader.PositionFromHeader;

            try
            {
                if (type == typeof(LinearMotionData))
                {
                    return DeserializeLinearMotionData(reader);
                }
            }
            catch (Exception e)
            {
                // The warning is posted through MainThreadDispatcher so Unity logs it on the main
                // thread. The caller then gets null instead of the exception.
                MainThreadDispatcher.Post(() => { UnityEngine.Debug.LogWarning($"SerializationTypeSurrogate.Deserialize exception: {e}"); });
            }

            return null;
        }
    }
}
