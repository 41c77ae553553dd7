/*
 * Declares the catalog of DialogStageDescription entries, stored in DialogStagesCatalogData, with
 * no added members.
 */
#pragma warning disable S2344
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
	public sealed class DialogStagesCatalog : IBuildableCatalog<
		DialogStagesCatalog,
		DialogStagesCatalogData,
		DialogStageDescription
	>
	{
	}
}
#pragma warning restore S2344
