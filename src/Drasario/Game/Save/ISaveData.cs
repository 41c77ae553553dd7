using Drasario.Serialization;

namespace Drasario.Game.Save
{
    /// <summary>
    /// SaveData are the data structures used to store the game state. They are basically serializable objects.
    /// This interface is used to have a common base for all SaveData objects.
    /// A saveData expose properties, does not do complex job, and can be serialized/deserialized, and copied.
    /// A SaveData can be copied (Cloned), to a given target if it has to save over existing data.
    /// Or cloned from a source to load.
    /// </summary>
    public interface ISaveData : ISerializable
    {
        /// <summary>
        /// Brings the data back to its empty state, as used when a new save is created.
        /// </summary>
        public void Reset();
    }
}
