/*
 * ScriptableObject that turns a race and a vehicle into a leaderboard identifier string. It looks
 * up a name fragment for each in two serialized lists and concatenates them. Callers can start
 * from a performance index value, which is first mapped to a vehicle category through the vehicle
 * catalog's GCU3 configuration extension, or directly from a category id; both paths end in the
 * same lookup. Every failure returns false with an empty identifier. It also carries leaderboard
 * settings and free-play race list settings, which this class only exposes.
 */
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Common;
using Drasario.Racing.Catalogs;
using Drasario.Store.Leaderboard;

using UnityEngine;

namespace Drasario.GCU3
{
    /// <summary>
    /// Store the content of the leaderboards to display.
    /// </summary>
    [System.Serializable]
    [UseVisualElements]
    public class GCU3LeaderboardsDatabase : ScriptableObject
    {
        [SerializeField]
        private LeaderboardSettingsSerializedDatabase _leaderboardSettingsDatabase;
        public LeaderboardSettingsSerializedDatabase LeaderboardSettingsDatabase => _leaderboardSettingsDatabase;

        [SerializeField]
        private List<CategoryLeaderboardEntry> _categoryLeaderboardEntryList = new();
        public List<CategoryLeaderboardEntry> CategoryLeaderboardEntryList => _categoryLeaderboardEntryList;

        [SerializeField]
        private List<RaceLeaderboardEntry> _raceLeaderboardEntryList = new();
        public List<RaceLeaderboardEntry> RaceLeaderboardEntryList => _raceLeaderboardEntryList;

        [SerializeField]
        private FreePlayRaceListSettings _freePlayRaceSettings;
        public FreePlayRaceListSettings FreePlayRaceSettings => _freePlayRaceSettings;

        // Backup
        private string _exportFilePath = @"C:\Users\sampleuser\Desktop\export.txt";
        /// <summary>
        /// The backing field has no SerializeField, so it is not saved with the asset and falls
        /// back to its initializer when the asset is reloaded; any caller can reassign it.
        /// </summary>
        public string ExportFilePath
        {
            get => _exportFilePath;
            set => _exportFilePath = value;
        }

        /// <summary>
        /// Try to get the leaderboard identifier using both vehicle indice points value and race unique id.
        /// </summary>
        public bool TryToGetLeaderboardIdentifier(UniqueId raceUniqueId, int vehiclePI, out string identifier)
        {
            // A missing vehicle catalog, catalog extension or matching category each ends the
            // lookup with false before either list is searched.
            var vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            if (vehicleCatalog == null)
            {
                identifier = string.Empty;
                return false;
            }

            GCU3VehicleCatalogConfigurationExtension vehicleCatalogExtension =
                vehicleCatalog.Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>();
            if (vehicleCatalogExtension is null)
            {
                identifier = string.Empty;
                return false;
            }

            if (!vehicleCatalogExtension.TryGetVehicleCategory(vehiclePI, out VehicleCategory vehicleCategory))
            {
                identifier = string.Empty;
                return false;
            }

            // Delegates with the category's id, so both overloads share one search and its error
            // logging.
            return TryToGetLeaderboardIdentifier(raceUniqueId, vehicleCategory.UniqueId, out identifier);
        }


        /// <summary>
        /// Try to get the leaderboard identifier using both vehicle category unique id value and race unique id.
        /// </summary>
        public bool TryToGetLeaderboardIdentifier(UniqueId raceUniqueId, UniqueId vehicleCategoryId, out string identifier)
        {
            string raceName = string.Empty;
            // Linear scan where the first entry with the id wins; later duplicates are ignored.
            foreach (RaceLeaderboardEntry raceLeaderboardEntry in _raceLeaderboardEntryList)
            {
                if (raceLeaderboardEntry.RaceDescriptionId == raceUniqueId)
                {
                    raceName = raceLeaderboardEntry.LeaderboardName;
                    break;
                }
            }

            // A matching entry whose name is empty is treated the same as no entry for that race.
            if (raceName == string.Empty)
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>($"This race can't be find in the database [{raceUniqueId}] !");
                identifier = string.Empty;
                return false;
            }

            string categoryName = string.Empty;
            // Same first-match scan, over the category entries.
            foreach (CategoryLeaderboardEntry categoryLeaderboardEntry in _categoryLeaderboardEntryList)
            {
                if (categoryLeaderboardEntry.VehicleCategoryId == vehicleCategoryId)
                {
                    categoryName = categoryLeaderboardEntry.LeaderboardName;
                    break;
                }
            }
            if (categoryName == string.Empty)
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>($"This category can't be find in the database [{vehicleCategoryId}] !");
                identifier = string.Empty;
                return false;
            }
            // For example, race fragment "Sprint01" and category fragment "_A" give "Sprint01_A";
            // no separator is inserted.
            identifier = raceName + categoryName;
            return true;
        }
    }
}
