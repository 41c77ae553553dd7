/*
 * Supplies the settings creation parameters for an AI.
 */
namespace Drasario.Racing.Ai.DOTS
{
    public interface IAiSettingsCreationParametersProvider
    {
        AiSettingsCreationParameters SettingsCreationParameters { get; }
    }
}
