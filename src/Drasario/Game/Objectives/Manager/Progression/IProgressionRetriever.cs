using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.Game.Objectives.Manager.Progression
{
    /// <summary>
    /// Interface for retrieving objectives progressions.
    /// </summary>
    /// <typeparam name="t_progressionsContainer">The type of the container that holds the progressions.</typeparam>
    public interface IProgressionRetriever<t_progressionsContainer> : IDeletable
    {
        /// <summary>
        /// Asynchronous, so callers must await the container before reading any progression from
        /// it.
        /// </summary>
        Task<t_progressionsContainer> RetrieveProgressionsContainerAsync();
    }
}
