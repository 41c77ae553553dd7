/*
 * Holds token details: an active flag, a subject, user ids, and iat and exp kept as strings.
 */
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class TokenDetailsDTO
    {
        public bool is_active;
        public string sub;
        public string mynacon_id;
        public string username;
        public string iat;
        public string exp;
    }
}
