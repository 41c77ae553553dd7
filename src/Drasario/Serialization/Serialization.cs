/*
 * Provides one factory for BinaryFormatter instances that all resolve types through
 * VersionDeserializationBinder; SetEnvironmentVariables has an empty body.
 */
#nullable enable
// BinaryFormatter is obsolete on .NET (SYSLIB0011 is an error there); the engine's compiler allows it.
#pragma warning disable SYSLIB0011

using Drasario.Serialization;
using Newtonsoft.Json;
using UnityEngine;

namespace Drasario.Serialization
{
    public class Serialization
    {
        public static System.Runtime.Serialization.Formatters.Binary.BinaryFormatter CreateBinaryFormatter()
        {
            return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter()
            {
                Binder = new VersionDeserializationBinder()
            };
        }

        public static void SetEnvironmentVariables()
        {
        }
    }
}
