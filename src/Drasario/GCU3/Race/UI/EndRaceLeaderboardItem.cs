/*
 * Fills one row of the end-of-race leaderboard from an Item whose fields are read by string key.
 * Initialize writes the names, and shows the formatted time and rank only for racers who finished,
 * with dashes otherwise. It starts the vehicle category display without waiting for it. It then
 * fires rank-parity, first-place and player-or-AI events that drive the row's look. SetEmpty
 * blanks the texts for a row with no racer.
 */
using System.Threading.Tasks;
using Drasario.Core.FileSystem;
using Drasario.Core.Formatting;
using Drasario.Game.Leaderboard;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.UI;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

namespace Drasario.GCU3.Race.UI
{
    public class EndRaceLeaderboardItem : MonoBehaviour
    {
        [Header("Texts")]
        [SerializeField] private TextMeshProUGUI _rankText = default;
        [SerializeField] private TextMeshProUGUI _racerName = default;
        [SerializeField] private TextMeshProUGUI _vehicleName = default;
        [SerializeField] private TextMeshProUGUI _timeText = default;
        [SerializeField] private VehicleCategoryComponent _vehicleCategoryComponent;

        [Header("Rank Events")]
        [SerializeField] private UnityEvent _onIsFirstRank = new UnityEvent();
        [SerializeField] private UnityEvent _onIsOtherOddRank = new UnityEvent();
        [SerializeField] private UnityEvent _onIsOtherEvenRank = new UnityEvent();

        [Header("Racer Events")]
        [SerializeField] private UnityEvent _onIsPlayer = new UnityEvent();
        [SerializeField] private UnityEvent _onIsAI = new UnityEvent();

        [Header("Empty Event")]
        [SerializeField] private UnityEvent _onIsEmpty = new UnityEvent();

        /// <summary>
        /// Stays -1 until Initialize runs.
        /// </summary>
        private int _racerId = -1;
        public int RacerId => _racerId;

        public void Initialize(Item item)
        {
            _racerId = (int)item.GetField("racerId");
            bool isPlayer = (bool)item.GetField("isPlayer");
            int rank = (int)item.GetField("racerRank");
            string racerName = (string)item.GetField("racerName");
            string vehicleModel = (string)item.GetField("racerVehicleModel");
            float time = (float)item.GetField("racerTime");
            bool isFinished = (bool)item.GetField("racerHasFinishRace");
            int vehicleIp = (int)item.GetField("racerVehicleIp");

            _racerName.text = racerName;
            _vehicleName.text = vehicleModel;
            GCU3VehicleCatalogConfigurationExtension vehicleCatalogConfigurationExtension = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehicleCatalog>().Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>();
            vehicleCatalogConfigurationExtension.TryGetVehicleCategory(vehicleIp, out VehicleCategory vehicleCategory);
            // The category is displayed only when the lookup yields one; otherwise the category
            // object is left as it is.
            if (vehicleCategory != null)
            {
                // The discarded task lets Initialize return while the category loads, so the rest
                // of the row is filled before the category appears.
                _ = AsyncInitializeCategory(vehicleCategory, vehicleIp);
            }

            if (isFinished)
            {
                _timeText.text = StringFormattingTools.FormatTime(System.TimeSpan.FromSeconds(time), false, true, true, false);
                _rankText.text = rank.ToString();
            }
            else
            {
                _timeText.text = "--:--:--";
                _rankText.text = "--";
            }

            // Sets rank events
            if (rank % 2 != 0)
            {
                // Parity comes from the rank even for unfinished racers whose rank text shows
                // dashes. Rank 1 fires the odd event and then _onIsFirstRank as well.
                _onIsOtherOddRank?.Invoke();
            }
            else
            {
                _onIsOtherEvenRank?.Invoke();
            }

            if (rank == 1)
            {
                _onIsFirstRank?.Invoke();
            }

            // Sets racer events
            if (isPlayer)
            {
                _onIsPlayer?.Invoke();
            }
            else
            {
                _onIsAI?.Invoke();
            }
        }

        /// <summary>
        /// Blanks all four texts and fires _onIsEmpty. Events fired by an earlier Initialize are
        /// not undone, and RacerId keeps its value.
        /// </summary>
        public void SetEmpty()
        {
            _rankText.text = string.Empty;
            _racerName.text = string.Empty;
            _vehicleName.text = string.Empty;
            _timeText.text = string.Empty;
            _onIsEmpty?.Invoke();
        }

        private async Task AsyncInitializeCategory(VehicleCategory vehicleCategory, int vehiclePi)
        {
            var parentGO = _vehicleCategoryComponent?.gameObject;
            if(parentGO == null)
            {
                return;
            }
            if (parentGO.activeSelf)
            {
                // The category object stays hidden while its Initialize is awaited.
                parentGO.SetActive(false);
            }

            await _vehicleCategoryComponent.Initialize(vehicleCategory, vehiclePi);
            // The row may be destroyed during the await. Unity's equality check reports a
            // destroyed object as equal to null, so the method stops here instead of reactivating
            // it.
            if (parentGO.Equals(null))
            {
                return;
            }

            parentGO.SetActive(true);
            
        }
    }
}
