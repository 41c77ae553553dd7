using System;
using System.IO;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Base network message. It owns a fixed-size buffer with a writer and reader over it, and
    /// subclasses add fields by overriding Serialize and Deserialize and calling base first.
    /// </summary>
    public abstract class Message : IDisposable
    {
        internal const int DataBufferSize = sizeof(byte);

        private byte _type;

        private bool _isReliable = true;
        
        private bool _isTemporary;
        
        private SerializationWriter _writer;

        private SerializationReader _reader;

        private bool _isDisposed;
        
        byte[] _buffer;

        ~Message()
        {
            // The finalizer runs Dispose(false), so managed objects are left to their own
            // finalizers.
            Dispose(false);
        }

        internal static SerializationWriter CreateWriterInstance(byte[] buffer)
        {
            Serialization.Serialization.SetEnvironmentVariables();
            return new SerializationWriter(new MemoryStream(buffer), false, buffer.Length);
        }

        internal Message(byte type, bool isReliable = true, bool isTemporary = false, int dataBufferSize = DataBufferSize)
        {
            _type = type;
            _isReliable = isReliable;
            _isTemporary = isTemporary;
            TrySetDataBufferSize(dataBufferSize);
        }
        
        /// <summary>
        /// The message type.
        /// </summary>
        public byte Type
        {
            get
            {
                return _type;
            }
        }
        
        /// <summary>
        /// Whether the client should be ensured this message's delivery.
        /// </summary>
        public bool IsReliable
        {
            get
            {
                return _isReliable;
            }
        }
        
        /// <summary>
        /// Whether the message should be removed after processing or save for further use.
        /// </summary>
        public bool IsTemporary
        {
            get
            {
                return _isTemporary;
            }
        }

        /// <summary>
        /// The underlying writer that is used to put data into the message.
        /// </summary>
        public SerializationWriter Writer
        {
            get
            {
                return _writer;
            }
        }

        /// <summary>
        /// The message's underlying reader that is used to read data from the message.
        /// </summary>
        public SerializationReader Reader
        {
            get
            {
                return _reader;
            }
        }
        
        /// <summary>
        /// Returns whether the message has been disposed.
        /// 
        /// If it has been disposed then it should not be used any longer.
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                return _isDisposed;
            }
        }

        /// <summary>
        /// Returns the maximum size of the message.
        /// </summary>
        public int Size
        {
            get
            {
                return _buffer.Length;
            }
        }

        public void Dispose()
        {
            Dispose(true); // Dispose managed and native resources
            GC.SuppressFinalize(this); // Remove from finalization queue
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _writer != null)
            {
                _writer.Close();
                _writer = null;
            }

            if (disposing && _reader != null)
            {
                _reader.Close();
                _reader = null;
            }

            _isDisposed = true;
        }
        
        protected bool TrySetDataBufferSize(int dataBufferSize)
        {
            // A size smaller than the type byte is rejected, and the current buffer, writer and
            // reader are kept.
            if (dataBufferSize < DataBufferSize)
            {
                return false;
            }
            
            // A new buffer replaces the old one, so the previous writer and reader are closed and
            // recreated over it.
            byte[] buffer = new byte[dataBufferSize];
            
            if (_writer != null) _writer.Close();
            _writer = CreateWriterInstance(buffer);

            if (_reader != null) _reader.Close();
            _reader = new SerializationReader(buffer);
            
            _buffer = buffer;

            return true;
        }

        internal byte[] ToDataBuffer(out int dataBufferSize)
        {
            // Every call rewrites the message from just after the header, so the returned buffer
            // always reflects the current field values. The same array is reused and overwritten
            // on each call.
            _writer.SeekAfterHeader();
            Serialize(_writer);
            dataBufferSize = _writer.ContentToArray(_buffer);
            return _buffer;
        }

        internal byte[] ToDataBuffer()
        {
            return ToDataBuffer(out var dataBufferSize);
        }

        internal virtual void SetFromDataBuffer(byte[] dataBuffer)
        {
            // The copy length is capped at the buffer size, so bytes beyond the allocated size are
            // ignored.
            _reader.SeekAfterHeader();
            _reader.Initialize(dataBuffer, Math.Min(_buffer.Length, dataBuffer.Length));
            // The reader is seeked again after Initialize, which may reset its position, so that
            // reading starts after the header.
            _reader.SeekAfterHeader();
            Deserialize(_reader);
        }
        
        /// <summary>
        /// Called when the message is preparing to be sent to serialize data into the message's writer.
        /// </summary>
        protected internal virtual void Serialize(SerializationWriter writer)
        {
            // The type byte is written first and read first; every subclass appends its own data
            // after calling base.
            writer.Write(_type);
        }
        
        /// <summary>
        /// Called after the message has been received for deserializing data from the message's reader.
        /// </summary>
        protected internal virtual void Deserialize(SerializationReader reader)
        {
            _type = reader.ReadByte();
        }
        
        /// <summary>
        /// A string representation of the message instance.
        /// 
        /// Useful for debugging.
        /// </summary>
        /// <returns>String format of the message.</returns>
        public override string ToString()
        {
            return base.ToString() + $", type: {_type}";
        }
    }
}
