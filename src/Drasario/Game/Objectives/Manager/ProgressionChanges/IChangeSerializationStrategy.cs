using Drasario.Game.Objectives.Progression;

namespace Drasario.Game.Objectives.Manager.ProgressionChanges
{
    /// <summary>
    /// Interface for serializing progression changes into a specific output format.
    /// </summary>
    /// <typeparam name="t_outputType">The type of the output after serialization.</typeparam>
    public interface IChangeSerializationStrategy<t_outputType>
    {
        /// <summary>
        /// Called once per change, so the output type must carry a single change on its own.
        /// </summary>
        t_outputType SerializeChange(IProgressionChange change);
    }
}
