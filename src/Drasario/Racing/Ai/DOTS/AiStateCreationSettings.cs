/*
 * Pairs a state id with a byte pseudo-state id for creating one AI state.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public struct AiStateCreationSettings
    {
        public int StateId;
        public byte PseudoStateId;
    }
}
