/*
 * Makes deep copies in two ways: a DataContractSerializer round trip through a memory stream, or a
 * round trip through DtdTools' serializer.
 */
using System.IO;
using System;
using System.Runtime.Serialization;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Common;

namespace Drasario.Core
{
    public static class ObjectCopier
    {
        public static T DeepCopy<T>(T source)
        {
            // The check applies to the static type T, not to the runtime type of source.
            if (!typeof(T).IsSerializable)
            {
                throw new ArgumentException("The type must be serializable.", "source");
            }

            // Don't serialize a null object, simply return the default for that object
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }

            // With PreserveObjectReferences, objects shared within the source stay shared in the
            // copy, and reference cycles survive.
            DataContractSerializer serializer = new DataContractSerializer(typeof(T), new DataContractSerializerSettings { PreserveObjectReferences = true });
            Stream stream = new MemoryStream();
            using (stream)
            {
                serializer.WriteObject(stream, source);
                // The stream is rewound so that ReadObject reads from the start of what was just
                // written.
                stream.Seek(0, SeekOrigin.Begin);
                return (T)serializer.ReadObject(stream);
            }
        }

        public static T DtdDeepCopy<T>(T obj) where T : class
        {
            return DtdTools.Deserialize<T>(DtdTools.Serialize<T>(obj));
        }
    }
}
