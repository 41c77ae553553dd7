/*
 * Game mode data for the car dealer mode: it keeps a car dealer id, resolves its catalog
 * description when built, and exposes that description's country as CountryId.
 */
namespace Drasario.GCU3.GameModes
{
  using Drasario.Core;
  using Drasario.Core.Game;
  using Drasario.Core.FileSystem;
  using Drasario.GCU3.Game;
  using Drasario.GCU3.Catalogs;
  using Drasario.Common;

  public class CarDealerGameModeData : IGameModeData, IDeletable, ICountryGameModeData
  {
    private UniqueId _carDealerUId;
    private CarDealerDescription _carDealerDescription = null;

    #region properties
    public UniqueId CarDealerUId { get { return _carDealerUId; } }
    public CarDealerDescription CarDealerDescription { get { return _carDealerDescription; } }
    #endregion

    /// <summary>
    /// UniqueId.Invalid when no description is held, as after Delete.
    /// </summary>
    public UniqueId CountryId => _carDealerDescription?.Country ?? UniqueId.Invalid;

    public CarDealerGameModeData(UniqueId carDealerUId)
    {
      _carDealerUId = UniqueId.Invalid;
      _carDealerUId = carDealerUId;
      // The description is resolved once, from the id that was just stored.
      IBuildableCatalog<CarDealerCatalog, CarDealerCatalogData, CarDealerDescription>.TryRetrieveDescription(in _carDealerUId, out _carDealerDescription);
    }

    /// <summary>
    /// Only the description is dropped; the id stays, so Clone can still build a copy that resolves
    /// the description again.
    /// </summary>
    public void Delete()
    {
      _carDealerDescription = null;
    }

    /// <summary>
    /// The copy resolves its own description from the id rather than sharing this one.
    /// </summary>
    public IGameModeData Clone() => new CarDealerGameModeData(_carDealerUId);
  }
}
