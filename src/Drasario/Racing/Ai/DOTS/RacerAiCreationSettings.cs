/*
 * Per-racer AI setup: whether it avoids opponents, which AI settings preset to use by unique id,
 * and its skill profile settings.
 */
using Drasario.Ai.DOTS;
using Drasario.Core;

namespace Drasario.Racing.Ai.DOTS
{
    public struct RacerAiCreationSettings
    {
        public bool IsAiAvoidingOpponents;
        public UniqueId AiSettingsPresetId;
        public AiSkillProfileSettings AiSkillProfileSettings;
    }
}
