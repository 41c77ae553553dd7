/*
 * Drives a panel of vehicle statistic gauges, where each statistic is shown by a list of
 * differential widgets that all receive the same values. Statistics come either from a live
 * vehicle actor, handled synchronously, or from save data, where category setup is awaited. A
 * non-preview update shows each value as neutral and stores it as the baseline in the last-real
 * fields. A preview update then shows new values against that baseline and flags each one as
 * better or worse, according to the direction in which that statistic improves. FirstInitialize
 * sets each gauge's range from the formatter's bounds, and the RefreshStatistics overloads choose
 * which gauges are visible before updating them.
 */
using Drasario.Core;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Audio;
using Drasario.Core.FileSystem;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Common;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Racing.Vehicle.Save;
using Drasario.Racing.Vehicle.Statistics;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Unity component that also implements IDisposable. Dispose lets the category components and
    /// the bio panel release their assets, so whoever owns the panel calls it when the panel is no
    /// longer needed.
    /// </summary>
    public sealed class PerformancePartGaugesPanel : MonoBehaviour, IDisposable
    {
        #region Variables

        [SerializeField] private GameObject _statisticsPanel;

        /// <summary>
        /// Each statistic has a list of widgets so the same value can appear in several places;
        /// every helper below loops over a whole list, and an empty list simply shows nothing.
        /// </summary>
        [SerializeField] private List<PerformanceDifferentialUI> _speedGauges;
        [SerializeField] private List<PerformanceDifferentialUI> _accelerationGauges0To100Kph;
        [SerializeField] private List<PerformanceDifferentialUI> _accelerationGauges0To200Kph;
        [SerializeField] private List<PerformanceDifferentialUI> _horsePowerGauges;
        [SerializeField] private List<PerformanceDifferentialUI> _weightPerHorsePowerGauges;
        [SerializeField] private List<PerformanceDifferentialUI> _brakeGauges;
        [SerializeField] private List<PerformanceDifferentialUI> _handlingGauges;
        [SerializeField] private List<PerformanceDifferentialUI> _weightGauges;
        /// <summary>
        /// PI widgets get no range in FirstInitialize and are never shown or hidden by the refresh
        /// methods; they only receive values in the two update methods.
        /// </summary>
        [SerializeField] private List<PerformanceDifferentialUI> _piDifferentialUI;
        
        [SerializeField] private List<LocalizedTextMeshPro> _regionLocalizedTexts;
        [SerializeField] private List<TextMeshProUGUI> _yearOfConstructionTexts;
        [SerializeField] private List<VehicleTitleUI> _vehicleTitles;
        [SerializeField] private VehicleStatisticsFormater _formater;
        /// <summary>
        /// Maps a part type's unique id to the set of gauges that are shown while that part type is
        /// being changed.
        /// </summary>
        [SerializeField] private StatisticGaugesToShowByPartType _gaugesToShowSettings;
        [SerializeField] private List<VehicleCategoryComponent> _vehicleCategoryComponents;
        [SerializeField] private List<TextMeshProUGUI> _stylePointsTexts;
        [SerializeField] private VehicleBioPanel _vehicleBioPanel;
        [SerializeField] private TabGroup _tabGroup;

        /// <summary>
        /// Baselines written only by a non-preview update and read as the old value by previews.
        /// Before any such update they hold 0, so a preview run first compares against 0.
        /// </summary>
        private float _lastRealMaxSpeed;
        private float _lastRealAcceleration0To100;
        private float _lastRealAcceleration0To200;
        private float _lastRealHorsePower;
        private float _lastRealWeightPerHorsePower;
        private float _lastRealBrake;
        private float _lastRealHandling;
        private float _lastRealWeight;
        /// <summary>
        /// The PI baseline is stored already rounded, matching the integer that is passed to the PI
        /// widgets.
        /// </summary>
        private int _lastRealPiInt;

        #endregion Variables

        /// <summary>
        /// The category list and the bio panel are each checked for null, so either may be left
        /// unassigned in the inspector.
        /// </summary>
        public void Dispose()
        {
            if (_vehicleCategoryComponents != null)
            {
                foreach (VehicleCategoryComponent categoryComponent in _vehicleCategoryComponents)
                {
                    categoryComponent.ReleaseAssets();
                }
            }

            if (_vehicleBioPanel != null)
            {
                _vehicleBioPanel.ReleaseAssets();
            }
        }

        /// <summary>
        /// Sets the minimum and maximum of every gauge list except PI from the formatter's bounds.
        /// Both acceleration lists share one range because the 0-100 and 0-200 times use the same
        /// AccelerationMin and AccelerationMax.
        /// </summary>
        public void FirstInitialize()
        {
            InitializePerformanceDifferentials(_speedGauges, _formater.MaxSpeedMin, _formater.MaxSpeedMax);
            InitializePerformanceDifferentials(_accelerationGauges0To100Kph, _formater.AccelerationMin, _formater.AccelerationMax);
            InitializePerformanceDifferentials(_accelerationGauges0To200Kph, _formater.AccelerationMin, _formater.AccelerationMax);
            InitializePerformanceDifferentials(_horsePowerGauges, _formater.HorsePowerMin, _formater.HorsePowerMax);
            // The range for this gauge runs from the lowest weight over the highest power up to
            // the highest weight over the lowest power. For example, 1000 and 1000 give 1.0, and
            // 2000 and 100 give 20.0.
            InitializePerformanceDifferentials(_weightPerHorsePowerGauges, _formater.WeightMin / _formater.HorsePowerMax, _formater.WeightMax / _formater.HorsePowerMin);
            InitializePerformanceDifferentials(_brakeGauges, _formater.BrakeMin, _formater.BrakeMax);
            InitializePerformanceDifferentials(_handlingGauges, _formater.HandlingMin, _formater.HandlingMax);
            InitializePerformanceDifferentials(_weightGauges, _formater.WeightMin, _formater.WeightMax);
        }

        /// <summary>
        /// Applies one range to every widget in the list.
        /// </summary>
        private void InitializePerformanceDifferentials(IReadOnlyList<PerformanceDifferentialUI> performanceDifferentials, float minimumValue, float maximumValue)
        {
            foreach (PerformanceDifferentialUI performanceDifferentialUI in performanceDifferentials)
            {
                performanceDifferentialUI.Initialize(minimumValue, maximumValue);
            }
        }

        /// <summary>
        /// Shows or hides each widget by toggling its GameObject, so a hidden widget keeps its last
        /// values.
        /// </summary>
        private void SetActivePerformanceDifferentials(IReadOnlyList<PerformanceDifferentialUI> performanceDifferentials, bool isActive)
        {
            foreach (PerformanceDifferentialUI performanceDifferentialUI in performanceDifferentials)
            {
                performanceDifferentialUI.gameObject.SetActive(isActive);
            }
        }

        /// <summary>
        /// Gives each widget a value with no comparison, using one formatter for the value text and
        /// one for the score text.
        /// </summary>
        private void SetNeutralValuePerformanceDifferentials(IReadOnlyList<PerformanceDifferentialUI> performanceDifferentials, float value, Func<float, bool, string> formater, Func<float, bool, string> scoreFormater)
        {
            foreach (PerformanceDifferentialUI performanceDifferentialUI in performanceDifferentials)
            {
                performanceDifferentialUI.SetNeutralValue(value, formater, scoreFormater);
            }
        }

        /// <summary>
        /// Passes the baseline, the new value and the caller's better flag unchanged to each
        /// widget; how the minimum differential and rounding are applied is decided inside the
        /// widget.
        /// </summary>
        private void SetNewValuePerformanceDifferentials(IReadOnlyList<PerformanceDifferentialUI> performanceDifferentials, float oldValue, float newValue, bool better, Func<float, bool, string> formater, Func<float, bool, string> differentialformater, Func<float, bool, string> scoreFormater, Func<float, bool, string> scoreDifferentialFormater, float minDifferential, bool useRoundedValues = false)
        {
            foreach (PerformanceDifferentialUI performanceDifferentialUI in performanceDifferentials)
            {
                performanceDifferentialUI.SetNewValue(oldValue, newValue, better, formater, differentialformater, scoreFormater, scoreDifferentialFormater, minDifferential, useRoundedValues);
            }
        }

        /// <summary>
        /// Sets the gauge ranges first, then the bio panel. It then runs a non-preview update,
        /// which makes this actor's statistics the new baseline, and finally initializes the
        /// titles.
        /// </summary>
        public void FirstInitialize(VehicleStatisticsData data, VehicleActor vehicleActor)
        {
            FirstInitialize();
            _vehicleBioPanel.Initialize(vehicleActor);
            UpdateStatistics(data, vehicleActor, false);
            foreach (VehicleTitleUI vehicleTitleUI in _vehicleTitles)
            {
                vehicleTitleUI.Initialize(vehicleActor);
            }
        }
        
        /// <summary>
        /// Awaits the save-data update first, which in turn awaits every category component. It
        /// then sets the gauge ranges and the bio panel, and gives each title the constructor name
        /// from the model's gameplay description.
        /// </summary>
        public async Task FirstInitialize(VehicleStatisticsData data, VehicleSaveData vehicleSaveData)
        {
            await UpdateStatistics(data, vehicleSaveData, false);
            FirstInitialize();
            _vehicleBioPanel.Initialize(vehicleSaveData.VehicleModel, vehicleSaveData);
            foreach (VehicleTitleUI vehicleTitleUI in _vehicleTitles)
            {
                vehicleTitleUI.Initialize(vehicleSaveData, vehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Constructor.Name);
            }
        }

        /// <summary>
        /// Hides only the outer panel; gauge values and baselines are kept, and either refresh
        /// overload shows the panel again when data is present.
        /// </summary>
        public void HideStatistics()
        {
            _statisticsPanel.SetActive(false);
        }

        /// <summary>
        /// Does nothing without a tab group, and the tab-change sound plays only when TrySelectNext
        /// reports that it moved to another tab.
        /// </summary>
        public void CycleTabGroup()
        {
            if (_tabGroup == null)
            {
                return;
            }

            if (_tabGroup.TrySelectNext())
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.TabChange);
            }
        }

        /// <summary>
        /// Ignored when no tab group is assigned; otherwise the index is passed on without any
        /// range check here.
        /// </summary>
        public void SetTabIndex(int index)
        {
            if (_tabGroup == null)
            {
                return;
            }

            _tabGroup.SetCurrentTab(index);
        }

        /// <summary>
        /// Entry point when a part changes. Missing data logs an error and hides the panel. A part
        /// type with no gauge settings returns before the panel is shown, so the panel and gauges
        /// stay as they were. logIfNotFoundGauge silences only the log for that second case.
        /// </summary>
        public void RefreshStatistics(VehiclePartTypeDescription partType, VehicleStatisticsData data, VehicleActor vehicleActor, bool preview, bool logIfNotFoundGauge = true)
        {
            if (data == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "No VehicleStatisticsData for " + partType.Name);
                HideStatistics();
                return;
            }

            // The settings are looked up by the part type's unique id, read through the
            // IDescription interface.
            StatisticGaugesByPartTypeData gaugeByPartType = _gaugesToShowSettings.GetGaugeToShowFromPartTypeUniqueId(((IDescription)partType).UniqueId);
            if (gaugeByPartType == null)
            {
                if (logIfNotFoundGauge)
                {
                    IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Can't find gauges to show for partType " + partType.Name);
                }

                return;
            }

            _statisticsPanel.SetActive(true);

            bool showMaxSpeed = gaugeByPartType.MaxSpeed;
            bool showAcceleration = gaugeByPartType.Acceleration;
            bool showHorsePower = gaugeByPartType.HorsePower;
            bool showBrake = gaugeByPartType.Brake;
            bool showHandling = gaugeByPartType.Handling;
            bool showWeight = gaugeByPartType.Weight;

            SetActivePerformanceDifferentials(_speedGauges, showMaxSpeed);
            // A single Acceleration flag controls both the 0-100 and the 0-200 lists.
            SetActivePerformanceDifferentials(_accelerationGauges0To100Kph, showAcceleration);
            SetActivePerformanceDifferentials(_accelerationGauges0To200Kph, showAcceleration);
            SetActivePerformanceDifferentials(_horsePowerGauges, showHorsePower);
            // Weight per horsepower follows the HorsePower flag rather than the Weight flag, even
            // though its value is computed from both.
            SetActivePerformanceDifferentials(_weightPerHorsePowerGauges, showHorsePower);
            SetActivePerformanceDifferentials(_brakeGauges, showBrake);
            SetActivePerformanceDifferentials(_handlingGauges, showHandling);
            SetActivePerformanceDifferentials(_weightGauges, showWeight);

            // Only the eight gauge lists are toggled; PI widgets, style-point texts, category,
            // region and year texts are updated whatever the settings say.
            UpdateStatistics(data, vehicleActor, preview);
        }

        /// <summary>
        /// Same as the part-type overload but with every gauge list shown; there is no settings
        /// lookup, so whenever data is present the panel is shown and updated.
        /// </summary>
        public void RefreshStatistics(VehicleStatisticsData data, VehicleActor vehicleActor, bool preview)
        {
            if (data == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "No VehicleStatisticsData in RefreshStatistics");
                HideStatistics();
                return;
            }

            _statisticsPanel.SetActive(true);

            SetActivePerformanceDifferentials(_speedGauges, true);
            SetActivePerformanceDifferentials(_accelerationGauges0To100Kph, true);
            SetActivePerformanceDifferentials(_accelerationGauges0To200Kph, true);
            SetActivePerformanceDifferentials(_horsePowerGauges, true);
            SetActivePerformanceDifferentials(_weightPerHorsePowerGauges, true);
            SetActivePerformanceDifferentials(_brakeGauges, true);
            SetActivePerformanceDifferentials(_handlingGauges, true);
            SetActivePerformanceDifferentials(_weightGauges, true);

            UpdateStatistics(data, vehicleActor, preview);
        }

        /// <summary>
        /// Fills every gauge from an actor's statistics. With preview false the values become the
        /// new baseline. With preview true they are compared with the stored baseline and nothing
        /// is stored, so successive previews all compare against the same last real values.
        /// </summary>
        private void UpdateStatistics(VehicleStatisticsData data, VehicleActor vehicleActor, bool preview)
        {
            if (data == null)
            {
                // Both public callers already check for null; this return skips everything,
                // including the visual score and the category texts.
                return;
            }

            float newMaxSpeed = data.MaxSpeed.ToDefaultUnit();
            float newAcceleration0To100 = data.TimeTo100Kph;
            float newAcceleration0To200 = data.TimeTo200Kph;
            float newHorsePower = data.HorsePower;
            float newBraking = data.BrakingDistanceAt100Kph.ToUnit(SystemOfUnits.CurrentSystem.DefaultDistanceUnit);
            // Handling is divided by 100, so 85 becomes 0.85.
            float newHandling = data.Handling / 100.0f;
            // In this path the mass is converted to kilograms.
            float newWeight = data.Mass.ToKilograms();
            // For example, 1200 kg over 400 hp gives 3.0. Because this is float division, a
            // horsepower of 0 yields infinity, or NaN when the weight is also 0, instead of
            // throwing.
            float newWeightPerHorsePower = newWeight / newHorsePower;
            
            // The boolean result is ignored; whatever the out parameter holds is shown in the bio
            // panel and in every style-points text.
            VisualScoreHelper.TryGetVehicleVisualScore(vehicleActor, out int vehicleVisualScore);
            _vehicleBioPanel.UpdateVisualScore(vehicleVisualScore);
            foreach (TextMeshProUGUI styleText in _stylePointsTexts)
            {
                styleText.text = vehicleVisualScore.ToString();
            }
            
            // Mathf.RoundToInt rounds halves to the even integer, so a PI of 512.5 becomes 512 and
            // 513.5 becomes 514.
            int piInt = Mathf.RoundToInt(data.Ip);
            // Category components, region and year texts are refreshed on every update, whether it
            // is a preview or not.
            InitializeVehicleCategory(vehicleActor, piInt);

            if (!preview)
            {
                SetNeutralValuePerformanceDifferentials(_speedGauges, newMaxSpeed, _formater.MaxSpeedFormater, _formater.MaxSpeedScoreFormater);
                SetNeutralValuePerformanceDifferentials(_accelerationGauges0To100Kph, newAcceleration0To100, _formater.AccelerationFormater, _formater.AccelerationScoreFormater);
                SetNeutralValuePerformanceDifferentials(_accelerationGauges0To200Kph, newAcceleration0To200, _formater.AccelerationFormater, _formater.AccelerationScoreFormater);
                SetNeutralValuePerformanceDifferentials(_horsePowerGauges, newHorsePower, _formater.HorsePowerFormater, _formater.HorsePowerScoreFormater);
                SetNeutralValuePerformanceDifferentials(_weightPerHorsePowerGauges, newWeightPerHorsePower, _formater.WeightPerHorsePowerFormater, _formater.WeightPerHorsePowerScoreFormater);
                SetNeutralValuePerformanceDifferentials(_brakeGauges, newBraking, _formater.BrakeFormater, _formater.BrakeScoreFormater);
                SetNeutralValuePerformanceDifferentials(_handlingGauges, newHandling, _formater.HandlingFormater, _formater.HandlingScoreFormater);
                SetNeutralValuePerformanceDifferentials(_weightGauges, newWeight, _formater.WeightFormater, _formater.WeightScoreFormater);
                
                foreach (PerformanceDifferentialUI piDifferentialUI in _piDifferentialUI)
                {
                    // PI uses the same formatter for both the value text and the score text.
                    piDifferentialUI.SetNeutralValue(piInt, _formater.PIFormater, _formater.PIFormater);
                }

                // Baselines are stored only here, which is why a later preview shows its
                // differences against this vehicle state.
                _lastRealMaxSpeed = newMaxSpeed;
                _lastRealAcceleration0To100 = newAcceleration0To100;
                _lastRealAcceleration0To200 = newAcceleration0To200;
                _lastRealHorsePower = newHorsePower;
                _lastRealWeightPerHorsePower = newWeightPerHorsePower;
                _lastRealBrake = newBraking;
                _lastRealHandling = newHandling;
                _lastRealWeight = newWeight;
                _lastRealPiInt = piInt;
            }
            else
            {
                // Better flags follow each statistic's direction. Higher speed is better, so a
                // baseline of 300 and a preview of 310 give true, and equal values also count as
                // better.
                SetNewValuePerformanceDifferentials(_speedGauges, _lastRealMaxSpeed, newMaxSpeed, newMaxSpeed >= _lastRealMaxSpeed, _formater.MaxSpeedFormater, _formater.MaxSpeedDifferencialFormater, _formater.MaxSpeedScoreFormater, _formater.MaxSpeedScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                // Acceleration times are better when lower or equal; for example, 4.2 s against a
                // baseline of 4.5 s is flagged better.
                SetNewValuePerformanceDifferentials(_accelerationGauges0To100Kph, _lastRealAcceleration0To100, newAcceleration0To100, newAcceleration0To100 <= _lastRealAcceleration0To100, _formater.AccelerationFormater, _formater.AccelerationDifferencialFormater, _formater.AccelerationScoreFormater, _formater.AccelerationScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_accelerationGauges0To200Kph, _lastRealAcceleration0To200, newAcceleration0To200, newAcceleration0To200 <= _lastRealAcceleration0To200, _formater.AccelerationFormater, _formater.AccelerationDifferencialFormater, _formater.AccelerationScoreFormater, _formater.AccelerationScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                // Horsepower uses a strict comparison, so an unchanged value is not flagged
                // better, unlike the other statistics. One formatter is passed for both value and
                // differential, and another for both score and score differential.
                SetNewValuePerformanceDifferentials(_horsePowerGauges, _lastRealHorsePower, newHorsePower, newHorsePower > _lastRealHorsePower, _formater.HorsePowerFormater, _formater.HorsePowerFormater, _formater.HorsePowerScoreFormater, _formater.HorsePowerScoreFormater, _formater.MinDifferiencialForShow);
                // Lower or equal weight per horsepower counts as better, and its formatters are
                // likewise reused for the differential texts.
                SetNewValuePerformanceDifferentials(_weightPerHorsePowerGauges, _lastRealWeightPerHorsePower, newWeightPerHorsePower, newWeightPerHorsePower <= _lastRealWeightPerHorsePower, _formater.WeightPerHorsePowerFormater, _formater.WeightPerHorsePowerFormater, _formater.WeightPerHorsePowerScoreFormater, _formater.WeightPerHorsePowerScoreFormater, _formater.MinDifferiencialForShow);
                // Braking distance counts as better when it is shorter or unchanged.
                SetNewValuePerformanceDifferentials(_brakeGauges, _lastRealBrake, newBraking, newBraking <= _lastRealBrake, _formater.BrakeFormater, _formater.BrakeDifferencialFormater, _formater.BrakeScoreFormater, _formater.BrakeScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                // Handling counts as better when it is higher or unchanged, while weight on the
                // next line counts as better when lower or unchanged.
                SetNewValuePerformanceDifferentials(_handlingGauges, _lastRealHandling, newHandling, newHandling >= _lastRealHandling, _formater.HandlingFormater, _formater.HandlingDifferencialFormater, _formater.HandlingScoreFormater, _formater.HandlingScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_weightGauges, _lastRealWeight, newWeight, newWeight <= _lastRealWeight, _formater.WeightFormater, _formater.WeightDifferencialFormater, _formater.WeightScoreFormater, _formater.WeightScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                foreach (PerformanceDifferentialUI piDifferentialUI in _piDifferentialUI)
                {
                    // PI uses a fixed minimum differential of 0.5, which is below the smallest
                    // nonzero gap of 1 between two integers, and asks for rounded values.
                    piDifferentialUI?.SetNewValue(_lastRealPiInt, piInt, piInt >= _lastRealPiInt, _formater.PIFormater, _formater.PIDifferencialFormater, _formater.PIFormater, _formater.PIScoreDifferencialFormater, 0.5f, true);
                }
            }
        }

        /// <summary>
        /// Save-data counterpart of the actor update. It awaits category setup before computing any
        /// value, so the gauges change only after every category component has finished
        /// initializing.
        /// </summary>
        private async Task UpdateStatistics(VehicleStatisticsData data, VehicleSaveData vehicleSaveData, bool preview)
        {
            if (data == null)
            {
                return;
            }

            int piInt = Mathf.RoundToInt(data.Ip);
            await InitializeVehicleCategory(vehicleSaveData, piInt);

            // Values are derived as in the actor path, with handling divided by 100 and weight per
            // horsepower computed by the same float division.
            float newMaxSpeed = data.MaxSpeed.ToDefaultUnit();
            float newAcceleration0To100 = data.TimeTo100Kph;
            float newAcceleration0To200 = data.TimeTo200Kph;
            float newHorsePower = data.HorsePower;
            float newBraking = data.BrakingDistanceAt100Kph.ToUnit(SystemOfUnits.CurrentSystem.DefaultDistanceUnit);
            float newHandling = data.Handling / 100.0f;
            // In this path the mass is converted with ToDefaultUnit.
            float newWeight = data.Mass.ToDefaultUnit();
            float newWeightPerHorsePower = newWeight / newHorsePower;

            // The visual score is read from the save data instead of from an actor, and its
            // boolean result is again ignored.
            VisualScoreHelper.TryGetVehicleVisualScore(vehicleSaveData, out int vehicleVisualScore);
            _vehicleBioPanel.UpdateVisualScore(vehicleVisualScore);
            foreach (TextMeshProUGUI styleText in _stylePointsTexts)
            {
                styleText.text = vehicleVisualScore.ToString();
            }

            // Uses the same neutral or preview split as the actor overload and writes the same
            // baseline fields, so a baseline set by either path is what the next preview from
            // either path compares against.
            if (!preview)
            {
                SetNeutralValuePerformanceDifferentials(_speedGauges, newMaxSpeed, _formater.MaxSpeedFormater, _formater.MaxSpeedScoreFormater);
                SetNeutralValuePerformanceDifferentials(_accelerationGauges0To100Kph, newAcceleration0To100, _formater.AccelerationFormater, _formater.AccelerationScoreFormater);
                SetNeutralValuePerformanceDifferentials(_accelerationGauges0To200Kph, newAcceleration0To200, _formater.AccelerationFormater, _formater.AccelerationScoreFormater);
                SetNeutralValuePerformanceDifferentials(_horsePowerGauges, newHorsePower, _formater.HorsePowerFormater, _formater.HorsePowerScoreFormater);
                SetNeutralValuePerformanceDifferentials(_weightPerHorsePowerGauges, newWeightPerHorsePower, _formater.WeightPerHorsePowerFormater, _formater.WeightPerHorsePowerScoreFormater);
                SetNeutralValuePerformanceDifferentials(_brakeGauges, newBraking, _formater.BrakeFormater, _formater.BrakeScoreFormater);
                SetNeutralValuePerformanceDifferentials(_handlingGauges, newHandling, _formater.HandlingFormater, _formater.HandlingScoreFormater);
                SetNeutralValuePerformanceDifferentials(_weightGauges, newWeight, _formater.WeightFormater, _formater.WeightScoreFormater);

                foreach (PerformanceDifferentialUI piDifferentialUI in _piDifferentialUI)
                {
                    piDifferentialUI.SetNeutralValue(piInt, _formater.PIFormater, _formater.PIFormater);
                }

                _lastRealMaxSpeed = newMaxSpeed;
                _lastRealAcceleration0To100 = newAcceleration0To100;
                _lastRealAcceleration0To200 = newAcceleration0To200;
                _lastRealHorsePower = newHorsePower;
                _lastRealWeightPerHorsePower = newWeightPerHorsePower;
                _lastRealBrake = newBraking;
                _lastRealHandling = newHandling;
                _lastRealWeight = newWeight;
                _lastRealPiInt = piInt;
            }
            else
            {
                SetNewValuePerformanceDifferentials(_speedGauges, _lastRealMaxSpeed, newMaxSpeed, newMaxSpeed >= _lastRealMaxSpeed, _formater.MaxSpeedFormater, _formater.MaxSpeedDifferencialFormater, _formater.MaxSpeedScoreFormater, _formater.MaxSpeedScoreDifferencialFormater,
                    _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_accelerationGauges0To100Kph, _lastRealAcceleration0To100, newAcceleration0To100, newAcceleration0To100 <= _lastRealAcceleration0To100, _formater.AccelerationFormater, _formater.AccelerationDifferencialFormater, _formater.AccelerationScoreFormater, _formater.AccelerationScoreDifferencialFormater,
                    _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_accelerationGauges0To200Kph, _lastRealAcceleration0To200, newAcceleration0To200, newAcceleration0To200 <= _lastRealAcceleration0To200, _formater.AccelerationFormater, _formater.AccelerationDifferencialFormater, _formater.AccelerationScoreFormater, _formater.AccelerationScoreDifferencialFormater,
                    _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_horsePowerGauges, _lastRealHorsePower, newHorsePower, newHorsePower > _lastRealHorsePower, _formater.HorsePowerFormater, _formater.HorsePowerFormater, _formater.HorsePowerScoreFormater, _formater.HorsePowerScoreFormater,
                    _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_weightPerHorsePowerGauges, _lastRealWeightPerHorsePower, newWeightPerHorsePower, newWeightPerHorsePower <= _lastRealWeightPerHorsePower, _formater.WeightPerHorsePowerFormater, _formater.WeightPerHorsePowerFormater, _formater.WeightPerHorsePowerScoreFormater, _formater.WeightPerHorsePowerScoreFormater,
                    _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_brakeGauges, _lastRealBrake, newBraking, newBraking <= _lastRealBrake, _formater.BrakeFormater, _formater.BrakeDifferencialFormater, _formater.BrakeScoreFormater, _formater.BrakeScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_handlingGauges, _lastRealHandling, newHandling, newHandling >= _lastRealHandling, _formater.HandlingFormater, _formater.HandlingDifferencialFormater, _formater.HandlingScoreFormater, _formater.HandlingScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                SetNewValuePerformanceDifferentials(_weightGauges, _lastRealWeight, newWeight, newWeight <= _lastRealWeight, _formater.WeightFormater, _formater.WeightDifferencialFormater, _formater.WeightScoreFormater, _formater.WeightScoreDifferencialFormater, _formater.MinDifferiencialForShow);
                foreach (PerformanceDifferentialUI piDifferentialUI in _piDifferentialUI)
                {
                    piDifferentialUI?.SetNewValue(_lastRealPiInt, piInt, piInt >= _lastRealPiInt, _formater.PIFormater, _formater.PIDifferencialFormater, _formater.PIFormater, _formater.PIScoreDifferencialFormater, 0.5f, true);
                }
            }
        }

        /// <summary>
        /// Returns 0 for a null actor. Otherwise it combines two dynamic levels into one factor,
        /// dynamics times one minus traction, so levels of 0.6 and 0.25 give 0.6 × 0.75 = 0.45. It
        /// then asks the base dynamics mode of the vehicle's physics description for the mass at
        /// that factor.
        /// </summary>
        private float ComputeWeight(VehicleActor vehicleActor)
        {
            if (vehicleActor == null)
            {
                return 0.0f;
            }

            IVehicleCharacteristicsComputationData dataComputations = vehicleActor.CharacteristicsModule.CharacteristicsComputationData;
            float dynamicLevelDynamicsMode = dataComputations.GetDynamicLevel(DynamicCharacteristic.Dynamics) * (1.0f - dataComputations.GetDynamicLevel(DynamicCharacteristic.Traction));
            return vehicleActor.SaveData.FindVehiclePhysicsDescription().GetDynamicsDataDynamicsMode(VehiclePhysicsDescription.DynamicsMode.Base).DynamicsData.ComputeMass(dynamicLevelDynamicsMode);
        }

        /// <summary>
        /// A null category list returns early, which also skips the region and year texts.
        /// Otherwise each component receives the rounded PI.
        /// </summary>
        private void InitializeVehicleCategory(VehicleActor vehicleActor, int vehiclePI)
        {
            if (_vehicleCategoryComponents == null)
            {
                return;
            }

            foreach (VehicleCategoryComponent component in _vehicleCategoryComponents)
            {
                component.Initialize(vehiclePI);
            }

            // Nationality and year are read through the IVehicleActor interface from the model's
            // gameplay description.
            VehicleNationality nationality = ((IVehicleActor)vehicleActor).VehicleModel.VehicleDescription.Gameplay.Nationality;
            string yearOfConstruction = ((IVehicleActor)vehicleActor).VehicleModel.VehicleDescription.Gameplay.Year;
            // When the nationality or its name is missing, the region texts keep their previous
            // content, and an error naming the actor's GameObject is logged.
            if (nationality != null && nationality.Name != null)
            {
                foreach (LocalizedTextMeshPro vehicleRegion in _regionLocalizedTexts)
                {
                    vehicleRegion.SetUniqueId(nationality.Name.Identifier);
                }
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, "No nationality found for vehicle : " + vehicleActor.name + ".");
            }

            // The year is written to every year text even when the nationality is missing.
            foreach (TextMeshProUGUI vehicleYearOfConstruction in _yearOfConstructionTexts)
            {
                vehicleYearOfConstruction.text = yearOfConstruction;
            }
        }

        /// <summary>
        /// Awaits each category component in turn, so they initialize one after another rather than
        /// in parallel, before the region and year texts are set.
        /// </summary>
        private async Task InitializeVehicleCategory(VehicleSaveData vehicleSaveData, int vehiclePI)
        {
            if (_vehicleCategoryComponents == null)
            {
                return;
            }

            foreach (VehicleCategoryComponent component in _vehicleCategoryComponents)
            {
                await component.Initialize(vehiclePI);
            }
            VehicleNationality nationality = vehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Nationality;
            string yearOfConstruction = vehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Year;
            if (nationality != null && nationality.Name != null)
            {
                foreach (LocalizedTextMeshPro vehicleRegion in _regionLocalizedTexts)
                {
                    vehicleRegion.SetUniqueId(nationality.Name.Identifier);
                }
            }
            else
            {
                // This path identifies the vehicle in the log by its ModelDescUniqueID.
                IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"No nationality found for vehicle : {vehicleSaveData.ModelDescUniqueID}.");
            }

            // As in the actor path, the year is written regardless of the nationality check.
            foreach (TextMeshProUGUI vehicleYearOfConstruction in _yearOfConstructionTexts)
            {
                vehicleYearOfConstruction.text = yearOfConstruction;
            }
        }
    }
}
