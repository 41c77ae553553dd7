#nullable enable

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
