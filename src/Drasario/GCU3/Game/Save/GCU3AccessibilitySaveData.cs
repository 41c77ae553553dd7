/*
 * Holds the player's language code and unit system for saving, and tells listeners when the unit
 * system changes. Defaults come from the language manager's current code and the running system's
 * region. The unit system is stored as an int, the form passed to the serializer, and
 * CurrentUnitSystem casts it back to the enum.
 */
using System;
using System.Globalization;
using Drasario.Core.Localization;
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3AccessibilitySaveData : IVersionnedSaveData<GCU3AccessibilitySaveVersions>
    {
        private int _currentUnitSystem;
        private string _selectedLanguage = string.Empty;

        public string SelectedLanguage { get => _selectedLanguage; }

        public GCU3UnitSystem      CurrentUnitSystem => (GCU3UnitSystem)_currentUnitSystem;
        private          Action<GCU3UnitSystem> _unitSystemModifiedEvent;
        public event     Action<GCU3UnitSystem>  UnitSystemModified
        {
            add
            {
                // Removing first means a handler added twice stays registered once, so it runs
                // once per change.
                _unitSystemModifiedEvent -= value;
                _unitSystemModifiedEvent += value;
            }
            remove => _unitSystemModifiedEvent -= value;
        }
        
        
        public void SetSelectedLanguage(in string selectedLanguage)
        {
            this._selectedLanguage = selectedLanguage;
        }

        public void SetUnitSystem(in GCU3UnitSystem newSystem)
        {
            _currentUnitSystem = (int)newSystem;
            // Only unit-system changes raise an event; SetSelectedLanguage and SetDefaultValues
            // change state silently.
            _unitSystemModifiedEvent?.Invoke(newSystem);
        }

        public void SetDefaultValues(in GCU3OptionsSaveModuleSettings settings)
        {
            _selectedLanguage = LanguageManager.Instance.SelectedLanguageCode;

            // Picks Metric when the current region reports IsMetric and Imperial otherwise.
            if (RegionInfo.CurrentRegion.IsMetric)
                _currentUnitSystem = (int)GCU3UnitSystem.Metric;
            else
                _currentUnitSystem = (int)GCU3UnitSystem.Imperial;
        }

        public override void Reset()
        {
            // Clears every subscriber but leaves the stored language and unit system unchanged.
            _unitSystemModifiedEvent = null;
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3AccessibilitySaveVersions serializedVersion)
        {
            serializer.Serialize(ref _selectedLanguage, "selectedLanguage");
            serializer.Serialize(ref _currentUnitSystem, "currentUnitSystem");
        }
    }
}
