/*
 * First message of a connection, naming the application and the user. Serialize writes a
 * length-prefixed layout: {1 byte length}{UTF-8 application id}{1 byte length}{UTF-8 user id}.
 */
namespace Drasario.Libraries.RealTimeNetwork
{
    using System;
    using System.Text;

    /// <summary>
    /// A connection message that contains application id and user id
    /// </summary>
    internal struct ConnectionMessage : OutMessage
    {
        public string ApplicationId;
        public string UserId;

        public byte Type
        {
            get
            {
                return MessageType.Connection;
            }
        }

        public ConnectionMessage(string applicationId, string userId)
        {
            ApplicationId = applicationId;
            UserId = userId;
        }

        public byte[] Serialize()
        {
            byte[] applicationIdBytes = Encoding.UTF8.GetBytes(ApplicationId);
            byte[] userIdBytes = Encoding.UTF8.GetBytes(UserId);
            // Example: application id "ab" and user id "xyz" give 1+2+1+3 = 7 bytes, laid out as
            // 2,'a','b',3,'x','y','z'.
            byte[] rawMessage = TrueSingleton<ByteArrayPools>.Instance.Get(1 + applicationIdBytes.Length + 1 + userIdBytes.Length);

            int currentIndex = 0;
            // Each length is stored in a single byte by this cast.
            rawMessage[currentIndex] = (byte)applicationIdBytes.Length;
            currentIndex++;
            Array.Copy(applicationIdBytes, 0, rawMessage, currentIndex, applicationIdBytes.Length);
            currentIndex += applicationIdBytes.Length;
            rawMessage[currentIndex] = (byte)userIdBytes.Length;
            currentIndex++;
            Array.Copy(userIdBytes, 0, rawMessage, currentIndex, userIdBytes.Length);
            // currentIndex now equals the total size requested from the pool.
            currentIndex += userIdBytes.Length;

            return rawMessage;
        }
    }
}
