/*
 * Scene player for the car dealer game mode: it builds the mode's data from one car dealer id set
 * in the inspector.
 */
namespace Drasario.GCU3.GameModes
{
  using UnityEngine;
  using Drasario.Core;
  using Drasario.Core.FileSystem;
  using Drasario.Core.Game;
  using Drasario.GCU3.Game;
  using Drasario.GCU3.Catalogs;

  public class CarDealerEasyScenePlayer : IEasyScenePlayer
  {
    public override ProjectSpecificGameMode HandledGameMode { get { return GCU3SpecificGameModes.CarDealer; } }

    /// <summary>
    /// Stays UniqueId.Invalid unless set in the inspector, and is passed unchanged to
    /// CarDealerGameModeData.
    /// </summary>
    [SerializeField, UniqueIdLinker(typeof(CarDealerDescription))] UniqueId _carDealerUId = UniqueId.Invalid;


    protected override IGameModeData CreateGameModeData()
    {
      return new CarDealerGameModeData(_carDealerUId);
    }
  }
}
