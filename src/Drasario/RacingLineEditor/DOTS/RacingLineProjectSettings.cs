/*
 * ScriptableObject asset holding project-wide racing line data: serialized containers, three tag
 * lists and a polymorphic list of IRacingLineSettings. RefreshFromProject rebuilds that list by
 * reflection, creating one fresh instance per concrete settings type in the executing assembly.
 * The register and unregister methods pass the BlobAssetDatabase to each entry in list order.
 * FindSettings returns the entry whose runtime type is exactly T.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using UnityEngine;

namespace Drasario.RacingLineEditor.DOTS
{
    [HelpURL("https://wiki.example/spaces/EN/pages/3543203861/Racing+Line+-+Settings")]
    [CreateAssetMenu(fileName = "RacingLine", menuName = "Drasario/Racing Line/Project settings", order = 0)]
    [UseVisualElements]
    public sealed class RacingLineProjectSettings : ScriptableObject, IBlobAssetDatabaseRegistrar
    {
        [SerializeField] private SerializedRacingLineContainer[] _containers = new SerializedRacingLineContainer[0];
        [SerializeField] private string[] _routeTags = new string[0];
        [SerializeField] private string[] _datapointTags = new string[0];
        [SerializeField] private string[] _zoneTags = new string[0];
        internal IReadOnlyList<SerializedRacingLineContainer> ProjectRacingLines => _containers;
        internal string[] RouteTags => _routeTags;

        [SerializeReferenceDropdown, SerializeReference] private List<IRacingLineSettings> _settings;
        /// <summary>
        /// AsReadOnly wraps the live list, so entries added by a later refresh show through the
        /// returned view.
        /// </summary>
        public IReadOnlyList<IRacingLineSettings> Settings => _settings.AsReadOnly();

        public void RefreshFromProject()
        {
            var interfaceType = typeof(IRacingLineSettings);
            // GetInterfaces also includes inherited interfaces. Interfaces and abstract classes
            // are filtered out because Activator cannot instantiate them.
            var filteredtypes = Assembly.GetExecutingAssembly().GetTypes().Where(mytype => mytype.GetInterfaces().Contains(interfaceType) && !mytype.IsInterface && !mytype.IsAbstract);
            // Clearing first drops any values edited on the existing entries. Each type then gets
            // a default-constructed instance, so every settings type needs a parameterless
            // constructor.
            _settings.Clear();
            foreach (var type in filteredtypes)
            {
                Debug.Log(type.Name);
                var objectToAdd = System.Activator.CreateInstance(type) as IRacingLineSettings;
                _settings.Add(objectToAdd);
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
        /// The match is on the exact runtime type, so a subclass of T is not found. The method
        /// returns null when nothing matches, and the result is typed as the interface, so callers
        /// still cast it to T.
        /// </summary>
        public IRacingLineSettings FindSettings<T>() where T : IRacingLineSettings
        {
            for (int i = 0; i < _settings.Count; i++)
            {
                if (_settings[i].GetType() == typeof(T))
                {
                    return _settings[i];
                }
            }

            return null;
        }
    }
}
