/*
 * Country catalog data over country descriptions plus a configuration description; GetCatalogType
 * maps it to CountryCatalog.
 */
using System;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CountryCatalogData : IConfigurationDatabaseData<CountryDescription, CountryConfigurationDescription>
	{
		/// <inheritdoc />
		public override Type GetCatalogType()
		{
			return typeof(CountryCatalog);
		}
	}
}
