/*
 * Serialisable body pairing a date of birth with a country id.
 */
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class ValidateDateOfBirthRequestDTO
    {
        public string dob;          // yyyy-MM-dd
        public string country_id;
    }
}
