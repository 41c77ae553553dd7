/*
 * Mutable holder for account form values: email, birth date, username, password, the newsletter
 * choice and a JWT token. All of them are exposed as internal read-write properties.
 */
using System;

namespace Drasario.GCU3.MyDorvolia
{
    internal sealed class MyDorvoliaFormContext
    {
        string _email = string.Empty;
        /// <summary>
        /// The birth date defaults to the current local time at the moment the instance is created.
        /// </summary>
        DateTime _dateOfBirth = DateTime.Now;
        string _username = string.Empty;
        string _password = string.Empty;
        bool _receiveNewletter;
        string _jwtToken = string.Empty;

        internal string Email
        {
            get => _email;
            set => _email = value;
        }

        internal DateTime DateOfBirth { get => _dateOfBirth; set => _dateOfBirth = value; }
        internal string Username { get => _username; set => _username = value; }
        internal string Password { get => _password; set => _password = value; }
        internal bool ReceiveNewletter { get => _receiveNewletter; set => _receiveNewletter = value; }
        internal string JwtToken { get => _jwtToken; set => _jwtToken = value; }
    }
}
