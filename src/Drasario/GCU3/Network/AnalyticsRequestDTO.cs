/*
 * Bundles an analytics message with a topic and project id. Serialize hands each field by
 * reference to the ISerializer, and sends the message through SerializeObject as a nested object,
 * which is why its type must be a class that implements ISerializable itself.
 */
using System;
using Drasario.Serialization;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class AnalyticsRequestDTO<t_serializableClass> : ISerializable where t_serializableClass : class, ISerializable
    {
        public string topic;
        public string projectId;
        public t_serializableClass messageData;
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref topic, "topic");
            serializer.Serialize(ref projectId, "projectId");
            serializer.SerializeObject(ref messageData, "messageData");
        }
    }
}
