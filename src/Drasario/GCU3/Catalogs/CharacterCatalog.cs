/*
 * Character catalog built from CharacterCatalogData over CharacterDescription entries, adding no
 * members.
 */
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
	public sealed class CharacterCatalog : IBuildableCatalog<CharacterCatalog, CharacterCatalogData, CharacterDescription>, IBaseCatalog { }
}
