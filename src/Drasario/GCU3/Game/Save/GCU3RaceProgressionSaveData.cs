/*
 * A race progress record that carries no data of its own beyond the version byte. Serializing it
 * only writes or reads that byte, and Reset has nothing to clear.
 */
using Drasario.Serialization;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3RaceProgressionSaveData : ISaveData
    {
        private byte _serializedVersion = CURRENT_VERSION;
        private static readonly byte CURRENT_VERSION = 1;

        public void Reset()
        {
            
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            
            if (serializer.IsReading())
            {
                Reset();
            }
        }

        #region ISaveDataVersioning
        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        /// <summary>
        /// On write, the byte is set to CURRENT_VERSION before being written; on read, it takes the
        /// stored value.
        /// </summary>
        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }
            serializer.Serialize(ref _serializedVersion, nameof(_serializedVersion));
        }
        #endregion
    }  
}
