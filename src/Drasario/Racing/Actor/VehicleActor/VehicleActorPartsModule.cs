using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario
{
	namespace Racing.Actor.VehicleActor
	{
		/// <summary>
		/// This module holds information about the parts.
		/// It is useful for external monobehaviours to control the parts.
		/// </summary>
		public class VehicleActorPartsModule : global::Drasario.Racing.Actor.VehicleActor.IVehicleActorPartsModule
		{
			private Racing.Actor.IRenderingAccessor _renderingAccessor;
			
			private Dictionary<VehiclePartTypeDescription, VehicleActorPart> _partsByType = new Dictionary<VehiclePartTypeDescription, VehicleActorPart>();
			
			public override Dictionary<VehiclePartTypeDescription, VehicleActorPart> PartsByType
			{
				get { return _partsByType; }
			}

			private CancellationTokenSource _cancellationTokenSource;
			private Action<List<VehiclePart>, bool> _partsSwitchedEvent;

			public event Action<List<VehiclePart>, bool> PartsSwitchedEvent
			{
				add
				{
					// Removing before adding keeps each handler subscribed at most once, so
					// subscribing the same handler twice still invokes it once per switch.
					_partsSwitchedEvent -= value;
					_partsSwitchedEvent += value;
				}
				remove
				{
					_partsSwitchedEvent -= value;
				}
			}

			public VehicleActorPartsModule(Racing.Actor.IRenderingAccessor renderingAccessor)
			{
				_renderingAccessor = renderingAccessor;
			}

			/// <summary>
			/// Cancels any switch still in flight before the parts are deleted, so an awaiting
			/// switch stops instead of touching deleted parts or a null accessor.
			/// </summary>
			public override void Delete()
			{
				_renderingAccessor = null;

				if (_cancellationTokenSource != null)
				{
					_cancellationTokenSource.Cancel();
					_cancellationTokenSource.Dispose();
					_cancellationTokenSource = null;
				}

				_partsSwitchedEvent = null;

				if (_partsByType != null)
				{
					foreach (KeyValuePair<VehiclePartTypeDescription, VehicleActorPart> keyValuePair in _partsByType)
					{
						keyValuePair.Value.Delete();
					}
					_partsByType.Clear();
					_partsByType = null;
				}
			}

			public override void Deactivate()
			{

			}

			public override void Activate()
			{

			}

			public override bool TryInitializeFromSaveData(VehicleSaveData vehicleSaveData)
			{
				InitializePartsFromSaveData(vehicleSaveData);
				return true;
			}

			/// <summary>
			///     Switch the vehicle parts based on the given partDescriptions.
			/// </summary>
			/// <param name="partDescriptions">An array of PartDescription to switch to.</param>
			/// <param name="applyToSave">Whether the parts should be applied to the save data.</param>
			public async Task SwitchPartsAsync(List<VehiclePart> partDescriptions, bool applyToSave)
			{
				// Each call cancels and replaces the previous switch's token, so only the latest
				// switch reaches the rendering update's completion and the switched event.
				CancellationToken cancellationToken = CancelCurrentSwitch();
				try
				{
					await SwitchParts(partDescriptions, applyToSave, cancellationToken);
				}
				catch (OperationCanceledException)
				{
				}
			}
			
			/// <summary>
			/// Populates the _partsByType dictionary with the parts described in the save data.
			/// </summary>
			/// <param name="vehicleSaveData"></param>
			private void InitializePartsFromSaveData(VehicleSaveData vehicleSaveData)
			{
				VehiclePartTypeCatalog partTypeCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
				VehicleModel vehicleModel = _renderingAccessor.GetVehicleModel();
				
				// This will contain the part types that do not have any save data. This list will be used to
				// create save data for those parts with a default part.
				List<VehiclePartTypeDescription> saveDataFreeTypeDescriptions =
					new List<VehiclePartTypeDescription>(partTypeCatalog.Data.Descriptions);

				List<VehiclePartSaveData> partsSaveData = vehicleSaveData.PartsData;
				for (int i = 0; i < partsSaveData.Count; ++i)
				{
					// Save entries whose part cannot be resolved are removed from the save data
					// itself, so the caller's list is modified; the index steps back to stay on
					// the shifted element.
					VehicleActorPart vehicleActorPart = new VehicleActorPart(vehicleModel, partsSaveData[i]);
					if (vehicleActorPart.VehiclePart == null)
					{
						partsSaveData.RemoveAt(i);
						--i;
						continue;
					}

					VehiclePartTypeDescription vehiclePartType = vehicleActorPart.PartType;
					saveDataFreeTypeDescriptions.Remove(vehiclePartType);

					// When two save entries share a part type, only the first is kept; the later
					// one stays in the save data but gets no actor part.
					if (_partsByType.ContainsKey(vehiclePartType))
					{
						Debug.LogError("[Actor] The part " + vehiclePartType.Name + " is already contained in the save data.");
						continue;
					}

					_partsByType.Add(vehiclePartType, vehicleActorPart);
				}

				// Those parts described in the part type catalog, but have no save data will be initialized with default part:
				for (int i = 0; i < saveDataFreeTypeDescriptions.Count; ++i)
				{
					VehiclePartTypeDescription partTypeDescription = saveDataFreeTypeDescriptions[i];
					
					VehiclePart defaultPart = vehicleModel.GetRandomDefaultPart(partTypeDescription.UniqueId);
					// A type with no default part is left out of the dictionary entirely, so later
					// lookups by that type will not find it.
					if (defaultPart == null)
					{
						continue;
					}

					VehiclePartSaveData partSaveData = new VehiclePartSaveData(partTypeDescription.UniqueId);
					partSaveData.CurrentPartUniqueID = defaultPart.UniqueId;
					vehicleSaveData.PartsData.Add(partSaveData);
					
					VehicleActorPart vehicleActorPart = new VehicleActorPart(vehicleModel, partSaveData);
					_partsByType.Add(partTypeDescription, vehicleActorPart);
				}
			}
			
			
			
			private CancellationToken CancelCurrentSwitch()
			{
				if (_cancellationTokenSource != null)
				{
					_cancellationTokenSource.Cancel();
					_cancellationTokenSource.Dispose();
				}
				_cancellationTokenSource = new CancellationTokenSource();
				
				return _cancellationTokenSource.Token;
			}
			
			
			
			private async Task SwitchParts(List<VehiclePart> partDescriptions, bool applyToSave, CancellationToken cancellationToken)
			{
				Dictionary<VehiclePartTypeDescription, List<VehiclePart>> partDescriptionsByPartCollection =
					new Dictionary<VehiclePartTypeDescription, List<VehiclePart>>();

				for (int i = 0; i < partDescriptions.Count; ++i)
				{
					// Parts might have some parent parts not listed, which shouldn't be lost after the switch.
					// Here the parts are re sorted to assign the parent descriptions with its children.
					// The result is a List of Parts (not parts description)
					partDescriptions[i].ConstructPartHierarchy(out List<VehiclePart> sortedParts);

					// Parts are grouped by the part type of the first element of their hierarchy, and duplicates
					// across requests are dropped, so each part type gets a single
					// SetDescriptions call.
					VehiclePartTypeDescription partType = sortedParts[0].PartCollection.PartTypeDescription;
					if (!partDescriptionsByPartCollection.ContainsKey(partType))
					{
						partDescriptionsByPartCollection[partType] = new List<VehiclePart>();
					}
					partDescriptionsByPartCollection[partType].AddRangeDiscardingDuplicates(sortedParts);
				}

				VehicleModel vehicleModel = _renderingAccessor.GetVehicleModel();
				foreach (KeyValuePair<VehiclePartTypeDescription,List<VehiclePart>> keyValue in partDescriptionsByPartCollection)
				{
					VehiclePartTypeDescription partClass = keyValue.Key;
					// The indexer throws if the part's type was never initialized, so every
					// switched part type must already exist in the dictionary.
					_partsByType[partClass].SetDescriptions(vehicleModel, keyValue.Value, applyToSave);
				}
				
				IVehicleActorRenderingModule renderingModule = _renderingAccessor.GetActorRenderingModule();
				if (renderingModule != null)
				{
					await renderingModule.UpdatePartsRenderingAsync(cancellationToken);
					// Rendering may finish after a newer switch cancelled this one; throwing here
					// stops a stale switch from raising the switched event.
					cancellationToken.ThrowIfCancellationRequested();
				}
				
				_partsSwitchedEvent?.Invoke(partDescriptions, applyToSave);
			}
		}
	}
}
