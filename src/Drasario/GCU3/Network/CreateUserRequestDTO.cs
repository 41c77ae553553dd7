using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Data Transfer Object which contains the properties sent to the User Creation API
    /// </summary>
    [Serializable]
    public class CreateUserRequestDTO
    {
        /// <summary>
        /// Password sits beside the nested user details, not inside them.
        /// </summary>
        public UserCreationDetailsDTO user;
        public string password;
    }

    /// <summary>
    /// Data Transfer Object which contains the Detailed form of this user
    /// </summary>
    [Serializable]
    public class UserCreationDetailsDTO
    {
        public string email;
        public string username;
        /// <summary>
        /// Kept as a string in whatever format the API expects.
        /// </summary>
        public string dob;          // Date of birth
        public string country_id;
        public string language;
        public bool legals;
        public bool is_subscribed;  // Newsletter signup
        public string source;       // The platform the user is coming from (Aws/Live)
    }
}
