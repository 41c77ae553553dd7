/*
 * Picks a GPU tag for the running platform. It looks up a mappings asset by Application.platform,
 * builds a hardware string from the GPU name and version, and asks the mappings for a tag. A valid
 * tag is handed to the quality manager's callback. Unity cannot serialize the platform-to-mappings
 * dictionary directly, so it is mirrored into two parallel lists before saving and rebuilt from
 * them after loading.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Common.Quality.Debug;
using UnityEngine;

namespace Drasario.Graphics.Quality.GPU
{
	[UseVisualElements]
	public class GPUQualityController : QualityController, ISerializationCallbackReceiver
	{
		[SerializeField]
		private List<RuntimePlatform> _serializedKeys = new List<RuntimePlatform>();

		[SerializeField]
		private List<GPUQualityDeviceMappings> _serializedValues = new List<GPUQualityDeviceMappings>();

		/// <summary>
		/// Runtime source of truth; the two serialized lists only carry data between
		/// OnBeforeSerialize and OnAfterDeserialize.
		/// </summary>
		private Dictionary<RuntimePlatform, GPUQualityDeviceMappings> _gpuMappingsByPlatform = new Dictionary<RuntimePlatform, GPUQualityDeviceMappings>();

		public Dictionary<RuntimePlatform, GPUQualityDeviceMappings> GpuMappingsByPlatform => _gpuMappingsByPlatform;

		public override void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler)
		{
			// A platform with no entry does nothing and logs nothing.
			if(GpuMappingsByPlatform.TryGetValue(Application.platform, out GPUQualityDeviceMappings mappings))
			{
				if(mappings != null)
				{
					RetrieveSpecs(out string graphicsDeviceHardware);
					ContextualTag appropriateTag = mappings.GetAppropriateTag(graphicsDeviceHardware);
					// A null tag means no brand or model matched; GetAppropriateTag already logged
					// that, so it is not reported again here.
					if (appropriateTag?.IsValid() == true)
					{
						tagToggledEventHandler(appropriateTag, this);
					}

					else if (appropriateTag != null)
					{
						QualityManagerLogger.Log($"Found an appropriate Tag, but it is not valid. Please check how {mappings} is setup.", LogType.Warning, mappings);
					}
				}

				else
				{
					QualityManagerLogger.Log($"We are on {Application.platform}, and the GPUQualityController has an entry but no mappings, please check.", LogType.Error, this);
				}
			}
		}

		//:;:::,  Serializing a Dictionnary
		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			GpuMappingsByPlatform.Clear();
			
			for (int indexData = 0; indexData < this._serializedKeys.Count; ++indexData)
			{
				// Keys and values are paired by index. A duplicate platform key throws on Add, and
				// fewer values than keys throws on indexing.
				GpuMappingsByPlatform.Add(this._serializedKeys[indexData], this._serializedValues[indexData]);
			}

			// The lists are emptied after the rebuild, and OnBeforeSerialize refills them from the
			// dictionary before the next save.
			_serializedKeys.Clear();
			_serializedValues.Clear();
		}

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
			_serializedKeys.Clear();
			_serializedValues.Clear();

			foreach (KeyValuePair<RuntimePlatform, GPUQualityDeviceMappings> item in GpuMappingsByPlatform)
			{
				_serializedKeys.Add(item.Key);
				_serializedValues.Add(item.Value);
			}
		}

		private void RetrieveSpecs(out string graphicsDeviceHardware)
		{
			// The name and version are joined with one space, so model identifiers can match text
			// from either part, for example "NVIDIA GeForce RTX 3070 Direct3D 11.0".
			graphicsDeviceHardware = SystemInfo.graphicsDeviceName + ' ' + SystemInfo.graphicsDeviceVersion;
		}
	}
}
