/*
 * Supplies AiSkillCreationParameters; being a struct, the value reaches callers as a copy.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public interface IAiSkillCreationParametersProvider
    {
        AiSkillCreationParameters SkillCreationParameters { get; }
    }
}
