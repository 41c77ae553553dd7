using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Contains the final assisted player input for a Vehicle
    /// </summary>
    public struct AiAssistedPlayerInputs : IComponentData
    {
        /// <summary>
        /// Final throttle after AI assistance
        /// </summary>
        public float throttle;

        /// <summary>
        /// Final braking after AI assistance
        /// </summary>
        public float braking;

        /// <summary>
        /// Final steering after AI assistance
        /// </summary>
        public float steering;

        /// <summary>
        /// Path assistance ratio asked by the player's input
        /// </summary>
        public float PathAssistanceRatioInput;

        public AiAssistedPlayerInputs Value => this;
    }
}
