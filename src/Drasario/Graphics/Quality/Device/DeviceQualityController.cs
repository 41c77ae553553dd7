/*
 * Chooses quality tags for the running device in two steps. The controller looks up a
 * DeviceQualityMappings asset for the current platform, and that asset returns the tag list of the
 * first device model matching the reported model string. Each valid tag in the list is toggled
 * through the handler, and invalid or null ones are logged as warnings. The platform map is
 * written out as two parallel lists before serialization and rebuilt from them afterwards.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using UnityEngine;
using Debug = Drasario.Common.Quality.Debug;

namespace Drasario.Graphics.Quality.Device
{
    [UseVisualElements]
    public class DeviceQualityController : QualityController, ISerializationCallbackReceiver
    {
        /// <summary>
        /// The key at index i pairs with the value at index i. These lists only hold data around
        /// serialization and are emptied once the dictionary is rebuilt.
        /// </summary>
        [SerializeField] private List<RuntimePlatform> _serializedKeys = new List<RuntimePlatform>();
        [SerializeField] private List<DeviceQualityMappings> _serializedValues = new List<DeviceQualityMappings>();

        /// <summary>
        /// Runtime lookup rebuilt from the two parallel serialized lists after deserialization;
        /// keys are unique platforms, and a duplicate key in the lists replaces the earlier entry.
        /// </summary>
        private Dictionary<RuntimePlatform, DeviceQualityMappings> _deviceMappingsByPlatform = new Dictionary<RuntimePlatform, DeviceQualityMappings>();

        public Dictionary<RuntimePlatform, DeviceQualityMappings> DeviceMappingsByPlatform { get { return _deviceMappingsByPlatform; } }

        public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
        {
            // A platform with no entry toggles nothing and logs nothing, while an entry whose
            // mappings are null logs an error instead.
            if (DeviceMappingsByPlatform.TryGetValue(Application.platform, out DeviceQualityMappings deviceMappings))
            {
                if (deviceMappings != null)
                {
                    RetrieveSpecs(out string deviceModel);

                    TagsList tags = deviceMappings.GetAppropriateTags(deviceModel);
                    // A null list means no model matched. GetAppropriateTags has already logged a
                    // warning, so nothing is toggled.
                    if (tags != null)
                    {
                        List<ContextualTag> contextualTags = tags.ContextualTags;
                        for (int i = 0; i < contextualTags.Count; i++)
                        {
                            // The null-conditional call yields null for a missing tag, which fails
                            // the == true test. Null entries are therefore reported like invalid
                            // ones rather than throwing.
                            if (contextualTags[i]?.IsValid() == true)
                            {
                                tagToggledEventHandler(contextualTags[i], this);
                            }
                            else
                            {
                                Debug.QualityManagerLogger.Log($"Found an appropriate Tag, but it is not valid. Please check how {deviceMappings} is setup.", LogType.Warning, deviceMappings);
                            }
                        }
                        return;
                    }
                }
                else
                {
                    Debug.QualityManagerLogger.Log($"We are on {Application.platform}, and the DeviceQualityController has an entry but no mappings, please check.", LogType.Error, this);
                }
            }
        }

        protected void RetrieveSpecs(out string deviceModel)
        {
            deviceModel = SystemInfo.deviceModel;
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            DeviceMappingsByPlatform.Clear();
            for (int i = 0; i < _serializedKeys.Count; i++)
            {
                DeviceMappingsByPlatform[_serializedKeys[i]] = _serializedValues[i];
            }

            // Clearing the lists leaves the dictionary as the only copy until OnBeforeSerialize
            // writes it back out.
            _serializedKeys.Clear();
            _serializedValues.Clear();
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            // The lists are cleared first so repeated serialization does not append duplicate
            // pairs.
            _serializedKeys.Clear();
            _serializedValues.Clear();

            foreach (var kvp in DeviceMappingsByPlatform)
            {
                _serializedKeys.Add(kvp.Key);
                _serializedValues.Add(kvp.Value);
            }
        }
    }

    [UseVisualElements]
    public class DeviceQualityMappings : ScriptableObject
    {
        /*
         * Internal vars and functions
         */
        
        [SerializeField] private List<DeviceModel> _models = new List<DeviceModel>();


        /*
         * Public functions
         */
        
        /// <summary>
        /// Call to free up all memory from device mappings
        /// </summary>
        public void Reset()
        {
            // Replaces the list rather than clearing it, leaving the asset with no models, so
            // every later lookup returns null.
            _models = new List<DeviceModel>();
        }

        /// <summary>
        /// Fetch the tags depending on the device model
        /// </summary>
        /// <param name="deviceModel">Model of the device</param>
        /// <returns>The tags to use.</returns>
        public TagsList GetAppropriateTags(string deviceModel)
        {
            // Models are tested in list order and the first match wins. When several models match,
            // the earlier one in the list decides the tags.
            for (int i = 0; i < _models.Count; i++)
            {
                if (_models[i].Matches(deviceModel))
                {
                    DeviceModel model = _models[i];
                    Debug.QualityManagerLogger.Log("Device found : " + deviceModel + " -> " + model, LogType.Log);
                    return model.TagsWhenIdentified;
                }
            }

            Debug.QualityManagerLogger.Log("Cannot find device : " + deviceModel + ". No tag will be toggled.", LogType.Warning, this);

            return null;
        }
    }
}
