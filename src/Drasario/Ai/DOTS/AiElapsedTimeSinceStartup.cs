using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Single Entity component representing the current elapsed time since the play button was pressed.
    /// </summary>
    public struct AiElapsedTimeSinceStartup : IComponentData, IEnableableComponent
    {
        /// <summary>
        /// The current elapsed time at this point in the frame
        /// </summary>
        public float Value;
    }
}
