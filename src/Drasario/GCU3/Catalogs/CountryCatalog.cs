/*
 * Country catalog built from CountryCatalogData with country and configuration descriptions,
 * adding no members.
 */
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CountryCatalog : IConfigurationBuildableCatalog<CountryCatalog, CountryCatalogData, CountryDescription, CountryConfigurationDescription>, IBaseCatalog { }
}
