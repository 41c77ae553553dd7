/*
 * Car dealer catalog data over CarDealerDescription entries; GetCatalogType names CarDealerCatalog
 * as its catalog.
 */
using System;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
	public class CarDealerCatalogData : IDatabaseData<CarDealerDescription>
	{
		/// <inheritdoc />
		public override Type GetCatalogType()
		{
			return typeof(CarDealerCatalog);
		}
	}
}
