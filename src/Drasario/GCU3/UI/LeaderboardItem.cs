using Drasario.Core.Formatting;
using Drasario.Core.FileSystem;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Analytics.LoginServices;
using Drasario.Store.Leaderboard;
using System;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Scripting;
using Drasario.CoreUI;
using Drasario.Common;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public class LeaderboardItem : MonoBehaviour
    {
        [Header("Texts")]
        [SerializeField] private TMPro.TextMeshProUGUI _rankText;
        [SerializeField] private TMPro.TextMeshProUGUI _racerName;
        [SerializeField] private TMPro.TextMeshProUGUI _vehicleName;
        [SerializeField] private TMPro.TextMeshProUGUI _timeText;
        [SerializeField] private VehicleCategoryComponent _vehicleCategoryComponent;
        [SerializeField] private LocalizedTextMeshPro _vehicleOriginText;

        [Header("Button")]
        [SerializeField] private Button _button;
        public Button Button => _button;

        [Header("Rank Events")]
        [SerializeField] private UnityEvent _onIsFirstRank = new UnityEvent();
        [SerializeField] private UnityEvent _onIsOtherOddRank = new UnityEvent();
        [SerializeField] private UnityEvent _onIsOtherEvenRank = new UnityEvent();

        [Header("Racer Events")]
        [SerializeField] private UnityEvent _onIsPlayer = new UnityEvent();
        [SerializeField] private UnityEvent _onIsOtherPlayer = new UnityEvent();

        [Header("Localized")]
        [SerializeField] private LocalizedString _careerLocalizedString;
        [SerializeField] private LocalizedString _stockLocalizedString;

        private string _userId;

        public void Initialize(LeaderboardEntry leaderboardEntry)
        {
            SetEmpty();

            _userId = leaderboardEntry.User.Id;
            InitButton();

            if (leaderboardEntry.User.Nickname != string.Empty)
                _racerName.text = leaderboardEntry.User.Nickname;

            if (leaderboardEntry.Value != 0 && leaderboardEntry.Value != 0x7FFFFFFF)
                _timeText.text = StringFormattingTools.FormatTime(TimeSpan.FromMilliseconds(leaderboardEntry.Value), false, true, false, false);

            if (leaderboardEntry.Rank != null)
                _rankText.text = leaderboardEntry.Rank.Value.ToString();

            if (leaderboardEntry.BasicContext != null)
            {
                LeaderboardHelper.UnpackBasicContext(leaderboardEntry.BasicContext.Value, out uint vehicleIndex, out ushort tuningIndex, out bool isCareerVehicle);
                UniqueId vehicleId = (UniqueId)(int)vehicleIndex;

                VehicleCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();

                VehicleModel vehicleModel = vehicleCatalog.FindVehicleModel(vehicleId);
                if (vehicleModel != null)
                    _vehicleName.text = vehicleModel.VehicleDescription?.Gameplay?.Name;

                //Category text
                vehicleCatalog.Data.Configuration.GetExtension<GCU3.Catalogs.GCU3VehicleCatalogConfigurationExtension>().TryGetVehicleCategory(tuningIndex, out VehicleCategory vehicleCategory);
                if (vehicleCategory != null)
                {
                    _vehicleCategoryComponent.gameObject.SetActive(true);
                    _vehicleCategoryComponent.Initialize(vehicleCategory, tuningIndex);
                }

                //Career or stock?
                _vehicleOriginText.gameObject.SetActive(true);
                if (isCareerVehicle)
                    _vehicleOriginText.SetUniqueId(_careerLocalizedString.Identifier);
                else
                    _vehicleOriginText.SetUniqueId(_stockLocalizedString.Identifier);
            }

            //Rank event
            if (leaderboardEntry.Rank != null)
            {
                bool isPlayer = false;

                LoginStoreServicesUserHelper.GetAuthSystemInfoAndUserId(out _, out string playerUserId);
                if (playerUserId == leaderboardEntry.User.Id)
                {
                    isPlayer = true;
                }

                var leaderboardEntryRankValue = leaderboardEntry.Rank.Value;
                if (leaderboardEntryRankValue % 2 != 0)
                    _onIsOtherOddRank?.Invoke();
                else
                    _onIsOtherEvenRank?.Invoke();

                if (leaderboardEntryRankValue == 1)
                    _onIsFirstRank?.Invoke();

                if (isPlayer)
                    _onIsPlayer?.Invoke();
                else
                    _onIsOtherPlayer?.Invoke();
            }
        }

        public void SetEmpty()
        {
            _rankText.text = "--";
            _racerName.text = "-----";
            _vehicleName.text = "-----";
            _timeText.text = "--:--:--";
            _vehicleCategoryComponent.gameObject.SetActive(false);
            _vehicleOriginText.gameObject.SetActive(false);
        }

        private void InitButton()
        {
            if (IsClickablePlatform())
                _button.interactable = true;
            else
                _button.interactable = false;
        }

        private bool IsClickablePlatform()
        {
#if UNITY_STANDALONE
            return true;
#else
            return false;
#endif
        }

        [Preserve]
        public void OnButtonClicked()
        {
            if (string.IsNullOrEmpty(_userId))
                return;

            var userSteamId64 = Convert.ToUInt64(_userId);
        }
    }
}
