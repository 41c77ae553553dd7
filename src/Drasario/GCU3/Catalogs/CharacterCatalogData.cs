/*
 * Character catalog data holding CharacterDescription entries; GetCatalogType ties it to
 * CharacterCatalog.
 */
using System;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CharacterCatalogData : IDatabaseData<CharacterDescription>
	{
		/// <inheritdoc />
		public override Type GetCatalogType()
		{
			return typeof(CharacterCatalog);
		}
	}
}
