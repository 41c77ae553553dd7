/*
 * Base for step-system progress; subtypes decide whether finished progress should resume.
 */
namespace Drasario.Game.OnBoarding
{
    public abstract class IStepSystemSaveData : IOnBoardingBaseSaveData
    {
        #region Virtual/Abstract methods
        public abstract bool SetToOnGoingAgainIfNecessary(IStepSystem stepSystem);
        #endregion
    }
}
