/*
 * Stores EngineerDescription entries; GetCatalogType names EngineerCatalog as the catalog these
 * entries belong to.
 */
#pragma warning disable S2344

#pragma warning disable SA1402
using Drasario.Core.FileSystem;
using System;

namespace Drasario.GCU3.Catalogs
{
	public sealed class EngineerCatalogData : IDatabaseData<EngineerDescription>
	{
		public override Type GetCatalogType()
		{
			return typeof(EngineerCatalog);
		}
	}
}
#pragma warning restore SA1402
#pragma warning restore S2344
