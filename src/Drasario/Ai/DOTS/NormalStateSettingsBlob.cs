/*
 * Normal state settings: the common settings plus this state's utility score.
 */
namespace Drasario.Ai.DOTS
{
    public struct NormalStateSettingsBlob
    {
        public CommonStateSettingsData commonStateSettingsData;
        public float utilityScore;
    }
}
