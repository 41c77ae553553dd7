/*
 * Carries a platform environment, an external id and a code for this platform's login, turned into
 * JSON from its public fields by Unity's JsonUtility.
 */
using UnityEngine;
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class PlayStationLoginRequestDTO : ILoginRequest
    {
        // PlayStation received data
        public string platform_environment;
        public string external_id;
        public string code;

        public string ToJson()
        {
            return JsonUtility.ToJson(this);
        }
    }
}
