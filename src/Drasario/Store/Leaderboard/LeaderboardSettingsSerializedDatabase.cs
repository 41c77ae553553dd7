/*
 * Unity asset that stores leaderboard settings objects in a serialized list and answers type
 * lookups from a dictionary keyed by each object's runtime type. OnAfterDeserialize rebuilds the
 * dictionary from the list, and OnBeforeSerialize copies dictionary entries back into the list, so
 * both views stay aligned across Unity serialization. AddSettings registers a new instance in both
 * at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Store.Leaderboard
{
    [CreateAssetMenu(fileName = "LeaderboardSettingsDatabase", menuName = "ScriptableObjects/LeaderboardSettingsDatabase", order = 1)]
    public sealed class LeaderboardSettingsSerializedDatabase : ScriptableObject,
        ILeaderboardSettingsDatabase, ISerializationCallbackReceiver
    {
        public List<ILeaderboardSettings> LeaderboardSettings => _leaderboardSettings;

        /// <summary>
        /// SerializeReference lets Unity store the concrete settings objects behind the interface
        /// type, keeping each entry's runtime type for the lookup dictionary.
        /// </summary>
        [SerializeReference]
        private List<ILeaderboardSettings> _leaderboardSettings = new List<ILeaderboardSettings>();

        private Dictionary<Type, ILeaderboardSettings> _typedLeaderboardSettings = new Dictionary<Type, ILeaderboardSettings>();


        public void OnAfterDeserialize()
        {
            _typedLeaderboardSettings = new Dictionary<Type, ILeaderboardSettings>();
            for (int i = 0; i < _leaderboardSettings.Count; i++)
            {
                if (_leaderboardSettings[i] != null)
                {
                    var type = _leaderboardSettings[i].GetType();
                    // Null entries are skipped; for duplicate types TryAdd keeps the first, so a
                    // later entry of the same type is never returned by lookups.
                    _typedLeaderboardSettings.TryAdd(type, _leaderboardSettings[i]);
                }
            }
        }

        public void OnBeforeSerialize()
        {
            foreach (var storeService in _typedLeaderboardSettings)
            {
                // Each dictionary value replaces the first list entry of the same type, or is
                // appended when the list holds no entry of that type.
                var actualSettings = _leaderboardSettings.FirstOrDefault(x => x?.GetType() == storeService.Key);
                if (actualSettings != null)
                {
                    var index = _leaderboardSettings.IndexOf(actualSettings);
                    _leaderboardSettings[index] = storeService.Value;
                }
                else
                {
                    _leaderboardSettings.Add(storeService.Value);
                }
            }
        }

        public bool TryGetSettingsOfType(Type type, out ILeaderboardSettings leaderboardSettings)
        {
            // An exact type match wins; otherwise the first entry, in dictionary enumeration
            // order, for which ReflectionHelpers.InheritsFrom accepts the key against the
            // requested type is returned.
            if (_typedLeaderboardSettings.TryGetValue(type, out leaderboardSettings))
            {
                return true;
            }

            foreach (var pair in _typedLeaderboardSettings)
            {
                if (ReflectionHelpers.InheritsFrom(pair.Key, type))
                {
                    leaderboardSettings = pair.Value;
                    return true;
                }
            }

            leaderboardSettings = null;
            return false;
        }
        
        internal void AddSettings(Type type)
        {
            // Activator.CreateInstance needs a public parameterless constructor on type;
            // Dictionary.Add throws if settings of that type are already registered.
            var instance = (ILeaderboardSettings)Activator.CreateInstance(type);
            _leaderboardSettings.Add(instance);
            _typedLeaderboardSettings.Add(type, instance);
        }
    }
}
