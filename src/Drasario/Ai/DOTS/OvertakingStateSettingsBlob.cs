/*
 * Overtaking state settings, holding only the common state settings.
 */
namespace Drasario.Ai.DOTS
{
    public struct OvertakingStateSettingsBlob
    {
        public CommonStateSettingsData commonStateSettingsData;
    }
}
