/*
 * Serialized data for one car dealer: an editor name with no public getter, a localized name, a
 * scene name, and id links to a vehicle preset bank and a country. Both ids default to
 * UniqueId.Invalid, and CarDealerCatalog matches descriptions by Country.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CarDealerDescription : IDescription
	{
		[DtdSerializeField]
		private string _editorName;
		[DtdSerializeField]
		private LocalizedString _localizedName = new LocalizedString();
		[DtdSerializeField, Scene(true)]
		private string _sceneName;
		[DtdSerializeField, UniqueIdLinker(typeof(VehiclePresetBank))]
		private UniqueId _vehicleBankUId = UniqueId.Invalid;
		[DtdSerializeField, UniqueIdLinker(typeof(CountryDescription))]
		private UniqueId _country = UniqueId.Invalid;
		
		public LocalizedString LocalizedName => _localizedName;
		public string SceneName => _sceneName;
		public UniqueId VehicleBankUId => _vehicleBankUId;
		public UniqueId Country => _country;
	}
}
