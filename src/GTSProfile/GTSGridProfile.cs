/*
 * Holds the two-dimensional array of cell profiles for a shop grid, along with migration data
 * built from the owning profile. CreateDefault sizes the array from the shop settings and fills
 * every cell from the default layout. FillHolesWithDefault replaces only missing cells. The grid
 * counts as dirty when any cell is dirty or the migration data has changed.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;

namespace GTSProfile
{
	public class GTSGridProfile
	{
		private GTSGridCellProfile[,] _gridCellsProfiles;
		private GridMigrationDatas _migrationData;

		public GTSGridCellProfile[,] CellProfiles
		{
			get => _gridCellsProfiles;
			set => _gridCellsProfiles = value;
		}

		public GridMigrationDatas MigrationData => _migrationData;

		public static GTSGridProfile CreateDefault(PerformanceShopSettings shopSettings, IGTSJobsOwnerProfile ownerProfile)
		{
			PerformanceShopDefaultLayoutSettings defaultLayout = shopSettings.DefaultLayoutSettings;

			GTSGridProfile newPerfShopProfile = new GTSGridProfile(ownerProfile);

			// The first dimension is X and the second is Z, matching the cellX and cellZ arguments
			// each cell's CreateDefault receives.
			newPerfShopProfile.CellProfiles = new GTSGridCellProfile[shopSettings.GridSizeX, shopSettings.GridSizeZ];

			for (int i = 0; i < newPerfShopProfile.CellProfiles.GetLength(0); i++)
			{
				for (int j = 0; j < newPerfShopProfile.CellProfiles.GetLength(1); j++)
				{
					GTSGridCellProfile newGridCell = GTSGridCellProfile.CreateDefault(defaultLayout, i, j);
					newPerfShopProfile.CellProfiles[i, j] = newGridCell;
				}
			}

			return newPerfShopProfile;
		}
		
		private static readonly char DescriptionSeparator = '$';
		private static readonly char CellSeparator        = '#';
		private static readonly char CellDataSeparator    = '-';

		/// <summary>
		/// Reads the layout from the migration data's shop settings, so the array and migration
		/// data must exist before this runs; cells already present are kept.
		/// </summary>
		private static void FillHolesWithDefault(GTSGridProfile gridProfile)
		{
			PerformanceShopDefaultLayoutSettings defaultLayout = gridProfile.MigrationData.ShopSettings.DefaultLayoutSettings;
			for (int i = 0; i < gridProfile.CellProfiles.GetLength(0); i++)
			{
				for (int j = 0; j < gridProfile.CellProfiles.GetLength(1); j++)
				{
					if (gridProfile.CellProfiles[i, j] == null)
						gridProfile.CellProfiles[i, j] = GTSGridCellProfile.CreateDefault(defaultLayout, i, j);
				}
			}
		}
		
		public GTSGridProfile(IGTSJobsOwnerProfile ownerProfile)
		{
			_migrationData = new GridMigrationDatas(ownerProfile);
		}

		/// <summary>
		/// Calls IsDirty on each cell without a null check, so every slot must be filled, as after
		/// CreateDefault or FillHolesWithDefault.
		/// </summary>
		public bool IsDirty()
		{
			for (int i = 0; i < _gridCellsProfiles.GetLength(0); i++)
			{
				for (int j = 0; j < _gridCellsProfiles.GetLength(1); j++)
				{
					if (_gridCellsProfiles[i, j].IsDirty())
						return true;
				}
			}

			if (_migrationData != null && _migrationData.HasChanged())
				return true;

			return false;
		}

		/// <summary>
		/// Clears the dirty flag of each non-null cell only; the migration data's changed state is
		/// left as is, so IsDirty can still return true afterwards.
		/// </summary>
		public void _CleanDirty()
		{
			for (int i = 0; i < _gridCellsProfiles.GetLength(0); i++)
			{
				for (int j = 0; j < _gridCellsProfiles.GetLength(1); j++)
				{
					if (_gridCellsProfiles[i, j] != null)
						_gridCellsProfiles[i, j]._CleanDirty();
				}
			}
		}
	}
}
