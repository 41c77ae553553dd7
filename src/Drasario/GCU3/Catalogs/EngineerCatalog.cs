using Drasario.Core.FileSystem;

#pragma warning disable S2344

namespace Drasario.GCU3.Catalogs
{
	public sealed class EngineerCatalog
		: IBuildableCatalog<EngineerCatalog, EngineerCatalogData, EngineerDescription>
	{
		/// <summary>
		/// Returns null when there is no database, no catalog or no engineer; callers must handle
		/// null.
		/// </summary>
		public static EngineerDescription GetRandomDescription()
		{
			// This must not depend on an editor only BaseSceneSingleton. Otherwise, Multiplayer will fail to resolve the engineer description on build.
			if (!DatabaseManager.HasInstance)
			{
				return null;
			}

			EngineerCatalog engineerCatalog = DatabaseManager.Instance.GetCatalog<EngineerCatalog>();
			if (engineerCatalog == null)
			{
				return null;
			}

			int engineersCount = engineerCatalog.Data.DescriptionCount;
			if (engineersCount == 0)
			{
				return null;
			}

			// Range with int bounds excludes the maximum, so with 3 engineers the index is 0, 1 or
			// 2.
			return engineerCatalog.Data.GetDescriptionAt(UnityEngine.Random.Range(0, engineersCount));
		}
	}
}
#pragma warning restore S2344
