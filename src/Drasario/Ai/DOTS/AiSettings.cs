/*
 * Keeps the project's AI settings objects in one asset and passes blob database registration on to
 * each of them. RefreshFromProject rebuilds the list by reflection, creating one default instance
 * of each concrete IAISettings type found in the executing assembly. RegisterToDatabase and
 * UnregisterFromDatabase call every element in list order, and FindSettings looks an entry up by
 * its exact runtime type. Settings exposes the same list read-only.
 */
using Drasario.Common;
using Drasario.DOTS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/3620012083/AI+-+Settings")]
    [CreateAssetMenu(
        fileName = "AIProjectSettings",
        menuName = "Drasario/AI/General Settings")]
    [UseVisualElements]
    public class AiSettings : ScriptableObject, IBlobAssetDatabaseRegistrar
    {
        #region Public methods

        /// <summary>
        /// AsReadOnly wraps the live list instead of copying it, so callers see later refreshes but
        /// cannot add or remove entries through it.
        /// </summary>
        public IReadOnlyList<IAISettings> Settings => _settings.AsReadOnly();

        public void RefreshFromProject()
        {
            Type type = typeof(IAISettings);
            // The filter keeps classes that implement IAISettings directly or through a base type
            // and drops interfaces and abstract classes, which cannot be instantiated; only the
            // executing assembly is scanned.
            IEnumerable<Type> list = Assembly.GetExecutingAssembly().GetTypes()
                .Where(mytype => mytype.GetInterfaces().Contains(type)
                && !mytype.IsInterface
                && !mytype.IsAbstract);

            // Clearing first replaces every existing entry, so values edited in the inspector are
            // lost and each type comes back with its field defaults.
            _settings.Clear();
            foreach (Type item in list)
            {
                Debug.Log(item.Name);
                // Activator.CreateInstance needs an accessible parameterless constructor and
                // throws without one, which stops the refresh after the list has already been
                // cleared.
                IAISettings settings = Activator.CreateInstance(item) as IAISettings;
                _settings.Add(settings);
            }
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            for (int i = 0; i < _settings.Count; i++)
            {
                _settings[i].RegisterToDatabase(blobAssetDatabase);
            }
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            for (int i = 0; i < _settings.Count; i++)
            {
                _settings[i].UnregisterFromDatabase(blobAssetDatabase);
            }
        }

        /// <summary>
        /// Matches the exact runtime type, so a subclass of T is not found; returns the first
        /// match, or null when no entry matches, typed as the interface for the caller to cast.
        /// </summary>
        public IAISettings FindSettings<T>() where T : IAISettings
        {
            for (int i = 0; i < _settings.Count; ++i)
            {
                if (_settings[i].GetType() == typeof(T))
                {
                    return _settings[i];
                }
            }
            return null;
        }

        #endregion

        #region Serialized Fields

        [SerializeReference]
        float _maxTrackWidth;
        [SerializeReference]
        float _maxNodeConsideredForpathRegistration;
        /// <summary>
        /// SerializeReference stores each element together with its concrete class, which lets one
        /// list hold different IAISettings types.
        /// </summary>
        [SerializeReference, SerializeReferenceDropdown]
        List<IAISettings> _settings;
        #endregion
    }
}
