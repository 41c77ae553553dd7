/*
 * Carries an external id and a token for this platform's login, turned into JSON from its public
 * fields by Unity's JsonUtility.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Network
{
   [Serializable]
    public class EpicLoginRequestDTO : ILoginRequest
    {
        // Epic received data
        public string external_id;
        public string token;

        public string ToJson()
        {
            return JsonUtility.ToJson(this);
        }
    }
}
