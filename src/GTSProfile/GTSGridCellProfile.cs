/*
 * Stores one grid cell's saved state, whether it is purchased and which floor description it uses,
 * as Unity-serialized fields with setters that mark dirty only on change. CreateDefault builds a
 * cell from the default layout settings for given coordinates.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

namespace GTSProfile
{
	[Serializable]
	[UseVisualElements]
	public class GTSGridCellProfile : IProfile
	{
		[SerializeField]
		[UniqueIdLinker(typeof(FloorDescription))]
		private UniqueId _floorDescriptionUID = UniqueId.Invalid;
		[SerializeField]
		private bool _purchased;

		public bool Purchased 
		{ 
			get => _purchased;
			set 
			{ 
				if(_purchased != value)
				{
					_purchased = value;
					_SetDirty();
				} 
			} 
		}
		public UniqueId DescriptionUID
		{
			get => _floorDescriptionUID;
			set
			{
				if(_floorDescriptionUID != value)
				{
					_floorDescriptionUID = value;
					_SetDirty();
				}
			}
		}

		public static GTSGridCellProfile CreateDefault(PerformanceShopDefaultLayoutSettings defaultLayoutSettings, int cellX, int cellZ)
		{
			GTSGridCellProfile newProfile = new GTSGridCellProfile();

			if (defaultLayoutSettings != null)
			{
				// A cell is purchased when both coordinates fall inside the inclusive rectangle:
				// with X 2..4 and Z 0..1, cell (3, 1) is purchased and (5, 0) is not.
				newProfile.Purchased = cellX >= defaultLayoutSettings.MinPurchasedCellX && cellX <= defaultLayoutSettings.MaxPurchasedCellX
								   && cellZ >= defaultLayoutSettings.MinPurchasedCellZ && cellZ <= defaultLayoutSettings.MaxPurchasedCellZ;
				newProfile.DescriptionUID = defaultLayoutSettings.CellsFloorUID;
			}
			else
			{
				// When the settings are missing, the error is logged and a cell with field
				// defaults is still returned, so callers never get null.
				IDrasarioLogger.LogError<GCU3Tags>(typeof(GTSGridCellProfile).Name, "Could not retrieve default layout cettings.");
			}

			return newProfile;
		}
	}
}
