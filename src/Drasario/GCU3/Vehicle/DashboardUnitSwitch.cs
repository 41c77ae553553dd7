/*
 * Dashboard component that shows one set of objects for metric units and another for imperial,
 * following the unit system in the accessibility save settings. Initialize fetches the settings
 * once. Each frame, OnUpdate compares the current system with the last one applied and toggles
 * both sets only when it changed.
 */
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    public sealed class DashboardUnitSwitch : MonoBehaviour, IDashboardComponent
    {
        [SerializeField] private GameObject[] _metricObjects = new GameObject[0];
        [SerializeField] private GameObject[] _imperialObjects = new GameObject[0];

        private GCU3AccessibilitySaveData _settings;
        /// <summary>
        /// -1 marks that no visibility state has been applied; Initialize resets it so the next
        /// OnUpdate applies the state again.
        /// </summary>
        private int _shownSystem = -1;

        public bool HasUpdate => true;

        public static GCU3AccessibilitySaveData FindSettings()
        {
            // Null when no save strategy instance exists; Initialize then stores null and the
            // switch shows metric until Initialize runs again.
            return !TrueSingleton<GCU3SaveStrategy>.HasInstance? null : TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.AccessibilitySaveData;
        }

        public static GCU3UnitSystem CurrentSystem(GCU3AccessibilitySaveData settings) =>
            settings == null ? GCU3UnitSystem.Metric : settings.CurrentUnitSystem;

        public void Initialize(DashboardDirector director)
        {
            _settings = FindSettings();
            _shownSystem = -1;
        }

        public void OnUpdate(float deltaTime)
        {
            int system = (int) CurrentSystem(_settings);
            if (system == _shownSystem)
                return;
            _shownSystem = system;
            // Any value other than Metric counts as imperial.
            bool metric = system == (int)GCU3UnitSystem.Metric;
            SetActive(_metricObjects, metric);
            SetActive(_imperialObjects, !metric);
        }

        public void Dispose() => _settings = null;

        private static void SetActive(GameObject[] objects, bool isActive)
        {
            for (int i = 0; i < objects.Length; i++)
            {
                // Null slots are skipped, and SetActive is called only when the state actually
                // differs.
                if (objects[i] != null && objects[i].activeSelf != isActive)
                    objects[i].SetActive(isActive);
            }
        }
    }
}
