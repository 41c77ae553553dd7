/*
 * Adds two layers on top of Message: ClientMessage appends a one-byte id and ClientPlayerMessage
 * appends a 64-bit time. Every override calls base first in both Serialize and Deserialize. The
 * wire order is therefore the type byte, id, time, and then whatever subclasses append.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle {
    public class ClientMessage : Message
    {
        /// <summary>
        /// The new modifier hides Message's constant so the default argument here is 1 + 1 = 2
        /// bytes.
        /// </summary>
        protected new const int DataBufferSize = Message.DataBufferSize + sizeof(byte);

        private byte _id;

        public ClientMessage(byte type, bool isReliable = true, bool isTemporary = false, int dataBufferSize = DataBufferSize)
            : base(type, isReliable, isTemporary, dataBufferSize)
        {
        }

        public ClientMessage(byte type, byte id, bool isReliable = true, bool isTemporary = false, int dataBufferSize = DataBufferSize)
            : base(type, isReliable, isTemporary, dataBufferSize)
        {
            _id = id;
        }
        
        public byte Id => _id;
        
        protected internal override void Serialize(SerializationWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_id);
        }

        protected internal override void Deserialize(SerializationReader reader)
        {
            base.Deserialize(reader);
            _id = reader.ReadByte();
        }
        
        public void SetId(byte id)
        {
            _id = id;
        }
        
        public override string ToString()
        {
            return base.ToString() + $", id: {_id}";
        }
    }
    
    public class ClientPlayerMessage : ClientMessage
    {
        /// <summary>
        /// Grows the default to 2 + 8 = 10 bytes for the added ulong time.
        /// </summary>
        protected new const int DataBufferSize = ClientMessage.DataBufferSize + sizeof(ulong);

        protected ulong _time;

        public ClientPlayerMessage(byte clientPlayerMessageType, byte id, bool isReliable = true, bool isTemporary = false, int dataBufferSize = DataBufferSize)
            : base(clientPlayerMessageType, id, isReliable, isTemporary, dataBufferSize)
        {
        }

        public ulong Time { get => _time; set => _time = value; }
        
        protected internal override void Serialize(SerializationWriter writer)
        {
            base.Serialize(writer);
            writer.Write(_time);
        }

        protected internal override void Deserialize(SerializationReader reader)
        {
            base.Deserialize(reader);
            _time = reader.ReadUInt64();
        }
        
        public override string ToString()
        {
            return base.ToString() + ", Time: " + Time.ToString();
        }
    }
}
