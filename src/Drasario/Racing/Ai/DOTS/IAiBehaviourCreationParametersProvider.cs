/*
 * Supplies an AiBehaviourCreationParameters value; being a struct, each read gives the caller a
 * copy.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public interface IAiBehaviourCreationParametersProvider
    {
        AiBehaviourCreationParameters BehaviourCreationParameters { get; }
    }
}
