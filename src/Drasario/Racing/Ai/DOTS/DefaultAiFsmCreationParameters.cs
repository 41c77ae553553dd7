/*
 * Describes a default AI state machine: its structure id, its default pseudo-state, and creation
 * settings for the normal, grid, overtaking and assistance states.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public struct DefaultAiFsmCreationParameters
    {
        public byte DefaultPseudoStateId;
        public int FsmStructureId;
        public AiStateCreationSettings NormalState;
        public AiStateCreationSettings GridState;
        public AiStateCreationSettings OvertakingState;
        public AiStateCreationSettings AssistanceState;
    }
}
