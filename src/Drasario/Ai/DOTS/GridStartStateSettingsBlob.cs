/*
 * Grid-start state settings: common settings, a maximum state duration, a lateral-deviation target
 * change speed coefficient and a lane attraction coefficient.
 */
namespace Drasario.Ai.DOTS
{
    public struct GridStartStateSettingsBlob
    {
        public CommonStateSettingsData commonStateSettingsData;
        public float maxStateDuration;
        public float lateralDeviationTargetChangeSpeedCoef;
        public float attractionLaneAttractionCoef;
    }
}
