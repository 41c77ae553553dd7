/*
 * Carries a user hash and a token for this platform's login, serialized to JSON by Unity's
 * JsonUtility.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class XboxLoginRequestDTO : ILoginRequest
    {
        // Xbox received data
        public string user_hash;
        public string token;

        public string ToJson()
        {
            return JsonUtility.ToJson(this);
        }
    }
}
