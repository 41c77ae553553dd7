/*
 * Routes enums and possibly-null objects through an ISerializer by ref, so one call can both write
 * a value and take back whatever the serializer leaves in it. Enums travel as a byte, int or long,
 * and objects are preceded by a null flag.
 */
using System;

namespace Drasario.Serialization
{
    public static class SerializationHelpers
    {
        public static void SerializeByteEnum<t>(ISerializer serializer, ref t val, string key) where t : Enum, IConvertible
        {
            // The enum is cast to a byte local, and whatever the serializer leaves in that local
            // is turned back into the enum.
            byte b = val.ToByte(null);
            serializer.Serialize(ref b, key);
            val = (t)Enum.ToObject(typeof(t), b);
        }
        public static void SerializeIntEnum<t>(ISerializer serializer, ref t val, string key) where t : Enum, IConvertible
        {
            int i = val.ToInt32(null);
            serializer.Serialize(ref i, key);
            val = (t)Enum.ToObject(typeof(t), i);
        }
        public static void SerializeLongEnum<t>(ISerializer serializer, ref t val, string key) where t : Enum, IConvertible
        {
            long l = val.ToInt64(null);
            serializer.Serialize(ref l, key);
            val = (t)Enum.ToObject(typeof(t), l);
        }

        public static void SerializeNullableObject<t>(ISerializer serializer, ref t val, string key, byte parentDataVersion = 0) where t : ISerializable, new()
        {
            bool leftNull = val == null;
            // The flag is serialized under the fixed key "null" before the object. The value it
            // holds afterwards decides whether the object body is handled.
            serializer.Serialize(ref leftNull, "null");
            if(leftNull == false)
            {
                // A null target gets a fresh instance so SerializeObject has an object to fill.
                if(val == null)
                    val = new t();
                serializer.SerializeObject<t>(ref val, key, parentDataVersion);
            }
        }
    }
}
