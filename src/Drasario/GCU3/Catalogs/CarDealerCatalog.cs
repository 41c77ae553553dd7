using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CarDealerCatalog : IBuildableCatalog<CarDealerCatalog, CarDealerCatalogData, CarDealerDescription>
	{
		/// <summary> Method to obtain if there's a CarDealerDescription for this country Id. </summary>
		public CarDealerDescription GetDescriptionForCountryOfId(UniqueId countryId)
		{
			// Returns the first dealer whose country matches, or null when no dealer has one.
			foreach (CarDealerDescription description in Data.Descriptions)
			{
				if (description.Country == countryId)
				{
					return description;
				}
			}

			return null;
		}
	}
}
