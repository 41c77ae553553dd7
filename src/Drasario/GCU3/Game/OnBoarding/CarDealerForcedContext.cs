/*
 * Defines a forced game-mode context that requires the car dealer mode for one configured dealer,
 * and can build the info and data to launch it. The dealer id is serialized and linked to a
 * CarDealerDescription. The check and the creation both use it, so the context matches the same
 * dealer it would launch.
 */
namespace Drasario.GCU3.Game.OnBoarding
{
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Game;
    using Drasario.Game.OnBoarding;
    using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
    using Drasario.GCU3.Catalogs;
    using Drasario.GCU3.GameModes;
    using Drasario.GCU3.GameModes.CarDealer;
    using Drasario.Serialization;

    [MenuPath("CarDealer")]
    public class CarDealerForcedContext : IForcedGameModeContext
    {
        /// <summary>
        /// Matches only when the mode type is CarDealer, the data is CarDealerGameModeData and the
        /// dealer ids are equal; an id left Invalid matches only data whose id is also Invalid.
        /// </summary>
        protected override bool IsGameModeContextCorrect(ref IGameMode currentGameMode)
        {
            if (currentGameMode.RuntimeData.ModeType != GCU3SpecificGameModes.CarDealer)
            {
                return false;
            }

            if (currentGameMode.Data is not CarDealerGameModeData currentGameModeData)
            {
                return false;
            }

            return currentGameModeData.CarDealerUId == _carDealerUniqueId;
        }

        /// <summary>
        /// Returns true whatever the helpers produce.
        /// </summary>
        public override bool TryCreateGameModeInfoAndGameModeData(out GameModeInfo gameModeInfo, out IGameModeData gameModeData)
        {
            gameModeInfo = CreateGameModeInfo();
            gameModeData = CreateGameModeData();
            return true;
        }

        private GameModeInfo CreateGameModeInfo()
        {
            return CarDealerStarterHelper.CreateGameModeInfo(in _carDealerUniqueId);
        }

        private IGameModeData CreateGameModeData()
        {
            return CarDealerStarterHelper.CreateGameModeData(in _carDealerUniqueId);
        }

        [DtdSerializeField]
        [UniqueIdLinker(typeof(CarDealerDescription))]
        private UniqueId _carDealerUniqueId = UniqueId.Invalid;
    }
}
