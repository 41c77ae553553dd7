/*
 * ScriptableObject list of vehicle preset banks, exposed read-only. Its lookup scans the list for
 * a UniqueId and returns the first bank with that id, or false and null when none matches.
 */
using System.Collections.Generic;

using Drasario.Core;
using Drasario.GCU3.Vehicle.Configuration;

using UnityEngine;

namespace Drasario.GCU3
{
    public class VehiclePresetBankContainer : ScriptableObject
    {
        [SerializeField]
        private List<VehiclePresetBank> _vehiclePresetBankList = new List<VehiclePresetBank>();
        public IReadOnlyList<VehiclePresetBank> VehiclePresetBankList => _vehiclePresetBankList;

		public bool TryGetVehiclePresetBank(UniqueId uniqueId, out VehiclePresetBank vehiclePresetBank)
		{
			foreach (var vpb in _vehiclePresetBankList)
			{
				if (uniqueId == vpb.UniqueId)
				{
					vehiclePresetBank = vpb;
					return true;
				}
			}

			vehiclePresetBank = null;
			return false;
		}
	}
}
