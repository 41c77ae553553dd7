/*
 * Carries an external id, a game id, a ticket and an identified flag for this platform's login,
 * turned into JSON from its public fields by Unity's JsonUtility.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class SteamLoginRequestDTO : ILoginRequest
    {
        // Steam received data
        public string external_id;
        public string game_id;
        public string ticket;
        public bool identified;

        public string ToJson()
        {
            return JsonUtility.ToJson(this);
        }
    }
}
