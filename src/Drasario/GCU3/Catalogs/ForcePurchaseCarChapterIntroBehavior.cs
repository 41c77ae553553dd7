/*
 * Chapter intro behavior that starts the car dealer game mode for the linked CarDealerDescription
 * id through CarDealerStarterHelper.
 */
using Drasario.Serialization;
using Drasario.Core;
using Drasario.GCU3.GameModes.CarDealer;

namespace Drasario.GCU3.Catalogs
{
    public class ForcePurchaseCarChapterIntroBehavior : IChapterIntroBehavior
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(CarDealerDescription))]
        UniqueId _carDealerUniqueId = UniqueId.Invalid;

        //////////////////////////////

        public override void StartGameMode()
        {
            CarDealerStarterHelper.StartGameMode(in _carDealerUniqueId);
        }
    }
}
