/*
 * Data holder for DialogStageDescription entries, tied to DialogStagesCatalog through its second
 * generic argument.
 */
#pragma warning disable S2344
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
	public sealed class DialogStagesCatalogData : IDatabaseData<DialogStageDescription, DialogStagesCatalog>
	{
	}
}
#pragma warning restore S2344
