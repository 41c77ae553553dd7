/*
 * Plays a looping ambient sound chosen by how many buildings of the current performance shop pass
 * IsNoisy. AmbientSoundPlayer counts those buildings once after each enable, then keeps the count
 * current through the game mode's BuildingUpdated event. Each time the count moves, it looks up
 * the first AmbientSoundParameter whose inclusive LowerLimit to UpperLimit range holds the count.
 * It then asks AudioSoundManager to switch to that prefab, crossfading when enabled.
 * UseEnhancedComponents decides whether the lookup returns plain AudioSource prefabs or
 * EnhancedAudioComponent prefabs, and the two branches record the playing sound differently.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Audio;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Audio;


namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// One entry of the ambient table: a building-count range paired with the prefab to play for
    /// it, in both plain and enhanced form, so either mode of AmbientSoundPlayer can read the same
    /// list.
    /// </summary>
    [System.Serializable]
    public class AmbientSoundParameter
    {
        /// <summary>
        /// Inclusive lower bound of the range. With the default of 1, a count of zero matches this
        /// entry only if another entry's range starts at 0 or below.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private int _lowerLimit = 1;
        public int LowerLimit
        {
            get { return _lowerLimit; }
            set { _lowerLimit = value; }
        }

        [SerializeField]
        [HideInInspector]
        private AudioSource _audioSourcePrefab;
        public AudioSource AudioSourcePrefab
        {
            get { return _audioSourcePrefab; }
            set { _audioSourcePrefab = value; }
        }

        [SerializeField]
        [HideInInspector]
        private EnhancedAudioComponent _enhancedAudioComponentPrefab;
        public EnhancedAudioComponent EnhancedAudioComponentPrefab
        {
            get { return _enhancedAudioComponentPrefab; }
            set { _enhancedAudioComponentPrefab = value; }
        }

        /// <summary>
        /// Inclusive upper bound. Equal bounds, as in the defaults 1 and 1, match exactly one
        /// count, and an UpperLimit below LowerLimit matches none.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private int _upperLimit = 1;
        public int UpperLimit
        {
            get { return _upperLimit; }
            set { _upperLimit = value; }
        }
    }

    [System.Serializable]
    public class AmbientSoundPlayer : MonoBehaviour
    {
        /// <summary>
        /// Searched in list order and the first matching range wins, so where ranges overlap the
        /// earlier entry is used.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private List<AmbientSoundParameter> _currentAmbients = new List<AmbientSoundParameter>();
        public List<AmbientSoundParameter> CurrentAmbients
        {
            get { return _currentAmbients; }
        }

        /// <summary>
        /// Cross fade enabling
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private bool _useCrossfade = true;
        public bool UseCrossfade
        { 
          get => _useCrossfade;
          set => _useCrossfade = value;
        }

        /// <summary>
        /// Time used for crossfading
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private float _crossfadeTime = 3.0f;
        public float CrossfadeTime
        { 
          get =>_crossfadeTime;
          set => _crossfadeTime = value;
        }

        /// <summary>
        /// When true, every lookup returns EnhancedAudioComponentPrefab instead of
        /// AudioSourcePrefab, and PlayAmbientForBuildingCount takes its enhanced branch.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        bool _useEnhancedComponents = false;
        public bool UseEnhancedComponents
        {
            get => _useEnhancedComponents;
            set => _useEnhancedComponents = value;
        }

        // ---------------------------------------------------------------------------
        // reference
        private int _buildingCount = 0;
        [HideInInspector]
        public int BuildingCount
        {
            get { return _buildingCount; }
        }

        /// <summary>
        /// In enhanced mode this holds the AudioSource instance returned by the manager. In plain
        /// mode it holds the prefab itself, which is what the plain branch compares against the
        /// looked-up prefab.
        /// </summary>
        private AudioSource _currentAmbient;
        [HideInInspector]
        public AudioSource CurrentAmbient
        {
            get { return _currentAmbient; }
        }

        /// <summary>
        /// Enhanced prefab that is now playing, compared with the looked-up prefab to decide
        /// whether a switch is needed.
        /// </summary>
        private EnhancedAudioComponent _currentEnhancedAudioComponent;
        /// <summary>
        /// Buildings already counted, used to ignore a repeated start event or a delete event for a
        /// building that was never counted.
        /// </summary>
        private List<IBuilding> _currentBuildings = new List<IBuilding>();
        /// <summary>
        /// Set on enable and consumed by the next LateUpdate, so Initialize runs there rather than
        /// inside OnEnable.
        /// </summary>
        private bool _shouldInit = false;

        /// <summary>
        /// Check if building is noisy (to take into account)
        /// </summary>
        private static bool IsNoisy(IBuilding building)
        {
            return false;
        }

        private void OnEnable()
        {
            _shouldInit = true;
        }

        /// <summary>
        /// Undoes the subscription that Initialize adds, so a disable and re-enable cycle leaves
        /// one handler rather than two. Removing a handler that was never added does nothing, so a
        /// disable before the first LateUpdate is harmless.
        /// </summary>
        private void OnDisable() 
        {
            if(PerformanceShopGameMode.Current != null)
            {
                PerformanceShopGameMode.Current.BuildingUpdated -= OnBuildingUpdated;
            }  
        }

        /// <summary>
        /// Runs Initialize at most once per enable, clearing the flag right after.
        /// </summary>
        private void LateUpdate()
        {
            if (_shouldInit)
            {
                Initialize();
                _shouldInit = false;
            }
        }

        /// <summary>
        /// Drops the references and the counted list. No call to stop the sound is made here.
        /// </summary>
        private void OnDestroy()
        {
            _currentAmbient = null;
            _currentEnhancedAudioComponent = null;
            _currentBuildings.Clear();
        }

        /// <summary>
        /// Recounts from scratch against PerformanceShopGameMode.Current.CurrentBuildings, so any
        /// earlier count is discarded, and it needs Current to be set when it runs.
        /// </summary>
        private void Initialize()
        {
            _currentBuildings.Clear();
            _buildingCount = 0;
            foreach (var building in PerformanceShopGameMode.Current.CurrentBuildings)
            {
                if (IsNoisy(building))
                {
                    _currentBuildings.Add(building);
                    _buildingCount++;
                }
            }

            // Start the ambient sound that matches the starting count.
            PlayAmbientForBuildingCount();
            // Paired with the removal in OnDisable, and added only after the starting sound
            // matches the full recount.
            PerformanceShopGameMode.Current.BuildingUpdated += OnBuildingUpdated;
        }

        /// <summary>
        /// Plays the ambient sound of the current building count, stopping the previous one when it differs.
        /// </summary>
        private void PlayAmbientForBuildingCount()
        {
            // Enhanced branch: the switch is decided on the prefab, while the stop call uses the
            // instance recorded from the last successful play.
            if (_useEnhancedComponents)
            {
                EnhancedAudioComponent ambientPrefab = GetEnhancedAudioComponentPrefab(_buildingCount);
                // Only a change of prefab triggers a switch, so moving inside one range keeps the
                // sound going. Example: with ranges 1..2 and 3..5, a count going from 2 to 3
                // switches, but 3 to 4 does not.
                if (_currentEnhancedAudioComponent != ambientPrefab)
                {
                    AudioSoundManager.Instance.TryStopAudioSource(_currentAmbient, gameObject, _useCrossfade, _crossfadeTime);
                    // Both fields are cleared before playing, so a failed play leaves nothing
                    // recorded and the next call tries again.
                    _currentAmbient = null;
                    _currentEnhancedAudioComponent = null;
                    AudioSource newAudioSource = AudioSoundManager.Instance.TryPlayAudioSource(ambientPrefab, gameObject, _useCrossfade, _crossfadeTime, null);
                    // Recorded only when the manager returns a source.
                    if (newAudioSource != null)
                    {
                        _currentEnhancedAudioComponent = ambientPrefab;
                        _currentAmbient = newAudioSource;
                    }
                }
            }
            else
            {
                // Plain branch: the sound is stopped only when the prefab changes, but the manager
                // is asked to play the prefab on every call, even when it is unchanged.
                AudioSource ambientPrefab = GetAudioSourcePrefab(_buildingCount);
                if (_currentAmbient != ambientPrefab)
                {
                    AudioSoundManager.Instance.TryStopAudioSource(_currentAmbient, gameObject, _useCrossfade, _crossfadeTime);
                }
                if (AudioSoundManager.Instance.TryPlayAudioSource(ambientPrefab, gameObject, _useCrossfade, _crossfadeTime, 1.0f, null))
                {
                    // Stores the prefab rather than an instance, which matches the comparison
                    // above.
                    _currentAmbient = ambientPrefab;
                }
            }
        }

        /// <summary>
        /// Applies only a construction start for an uncounted building or a deletion of a counted
        /// one. Other event types and repeats are ignored, which keeps the list free of duplicates
        /// and the count from dropping below zero.
        /// </summary>
        private void OnBuildingUpdated(IBuilding building, BuildingEventType eventType)
        {
            if (IsNoisy(building))
            {
                if ((eventType == BuildingEventType.ConstructionStarted && !_currentBuildings.Contains(building))
                    || (eventType == BuildingEventType.Deleted && _currentBuildings.Contains(building)))
                {
                    if (eventType == BuildingEventType.ConstructionStarted)
                    {
                        _currentBuildings.Add(building);
                        _buildingCount++;
                    }
                    else if (eventType == BuildingEventType.Deleted)
                    {
                        _currentBuildings.Remove(building);
                        _buildingCount--;
                    }
                    // Called after every accepted change; PlayAmbientForBuildingCount decides
                    // whether the sound actually switches.
                    PlayAmbientForBuildingCount();
                }
            }
        }

        /// <summary>
        /// Get Audio source for a given building count
        /// </summary>
        private AudioSource GetAudioSourcePrefab(int buildingCount)
        {
            // Example: with entries 1..2 and 3..5, a count of 4 fails the first entry and returns
            // the second entry's prefab, while a count of 0 or 6 returns null.
            foreach (var ambientParameter in _currentAmbients)
            {
                if (buildingCount >= ambientParameter.LowerLimit && buildingCount <= ambientParameter.UpperLimit)
                {
                    return ambientParameter.AudioSourcePrefab;
                }
            }
            //Found no prefab with correct limit
            return null;
        }

        /// <summary>
        /// Get Enhanced audio component for a given building count
        /// </summary>
        private EnhancedAudioComponent GetEnhancedAudioComponentPrefab(int buildingCount)
        {
            // Same range search as GetAudioSourcePrefab, returning the enhanced prefab of the
            // first matching entry.
            foreach (var ambientParameter in _currentAmbients)
            {
                if (buildingCount >= ambientParameter.LowerLimit && buildingCount <= ambientParameter.UpperLimit)
                {
                    return ambientParameter.EnhancedAudioComponentPrefab;
                }
            }
            //Found no prefab with correct limit
            return null;
        }
    }
}
