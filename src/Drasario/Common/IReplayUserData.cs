namespace Drasario.Common
{
    /// <summary>
    /// Replay user part interface.
    /// </summary>
    public interface IReplayUserData
    {
        /// <summary>
        /// Destroys replay related stuff
        /// </summary>
        void DestroyReplayData();

        /// <summary>
        /// Attempt to get current replay data size
        /// </summary>
        int GetReplayDataSize();

        /// <summary>
        /// Attempt to write replay data.
        /// </summary>
        /// <param name="writer">Used writer object</param>
        /// <returns>true if data was successfully written, false otherwise</returns>
        bool TryWriteReplayData(Drasario.Serialization.SerializationWriter writer);

        /// <summary>
        /// Attempt to read replay data.
        /// </summary>
        /// <param name="reader">Used reader object</param>
        /// <returns>true if data was successfully read, false otherwise</returns>
        bool TryReadReplayData(Drasario.Serialization.SerializationReader reader);
    }
}
