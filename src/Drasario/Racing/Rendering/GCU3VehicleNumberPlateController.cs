/*
 * Maps each character of a registration string onto per-character plate meshes under the vehicle
 * by rewriting their UVs. Start subscribes to part switches and either processes at once when the
 * creation step is at least 2 or waits for the rendering module's all-graphics event, and
 * OnDestroy unsubscribes both. ProcessNumberPlates matches child renderer names to a settings
 * entry and character position, then ProcessCharacter applies that glyph's UV rect.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.Racing.Rendering
{
	[RequireComponent(typeof(VehicleActor))]
	public class GCU3VehicleNumberPlateController : MonoBehaviour
	{
		/// <summary>
		/// Positions past the end of this text show the blank character.
		/// </summary>
		[SerializeField] private string _registrationNumber = "GEAR.CLUB";

		private static readonly char EmptyCharacter = ' ';
		private static readonly char Separator = '_';

		[SerializeField] private List<NumberPlateSettings> _settings;

		/// <summary>
		/// Positions in a node name split on '_': for "Plate_Front_x_2", settings "Front" and
		/// character 2 are used, and at least four parts are needed.
		/// </summary>
		private static readonly int SettingsIndex = 1;
		private static readonly int CharacterIndex = 3;

		[HideInInspector]
		private VehicleActor _vehicleActor;
		[HideInInspector]
		private VehicleActorPartsModule _vehiclePartsModule;

		[HideInInspector]
		private VehicleActorRenderingModule _vehicleActorRenderingModule;

		void Start()
		{
			_vehicleActor = gameObject.GetComponent<VehicleActor>();
			
			if (_vehicleActor != null)
			{
				_vehiclePartsModule = ((IVehicleActor)_vehicleActor).PartsModule as VehicleActorPartsModule;
				_vehicleActorRenderingModule = 
					((IVehicleActor)_vehicleActor).RenderingModule as VehicleActorRenderingModule;

				if (_vehiclePartsModule != null)
				{
					_vehiclePartsModule.PartsSwitchedEvent += OnPartChanged;
				}

				// At step 2 or later, plates are processed right away instead of on the event.
				if (((IVehicleActor)_vehicleActor).CurrentCreationStep >= 2)
				{
					ProcessNumberPlates();
				}
				else if (_vehicleActorRenderingModule != null)
				{
					_vehicleActorRenderingModule.AllPartsGraphicsUpdatedEvent += ProcessNumberPlates;
				}
			}
		}

		private void OnPartChanged(List<VehiclePart> list, bool save)
		{
			ProcessNumberPlates();
		}
		
		void OnDestroy()
		{
			if (_vehiclePartsModule != null)
			{
				_vehiclePartsModule.PartsSwitchedEvent -= OnPartChanged;
			}

			if (_vehicleActorRenderingModule != null)
			{
				_vehicleActorRenderingModule.AllPartsGraphicsUpdatedEvent -= ProcessNumberPlates;
			}

			_vehicleActorRenderingModule = null;
			_vehiclePartsModule = null;
			_vehicleActor = null;
		}
		
		private void ProcessNumberPlates()
		{
			if (_settings == null)
			{
				Drasario.Common.Logger.LogError(GetType().Name, "No settings found, can't process plates, " +
				                                "please add a NumberPlateSettings to this component");
				return;
			}
			EasterEgg();
			
			List<Mesh> meshes = new List<Mesh>(16);

			var objectsWithPlates = GetComponentsInChildren<Renderer>(includeInactive: true);
			for (int i = 0, length = objectsWithPlates.Length; i < length; i++)
			{
				string[] nodeSplit = objectsWithPlates[i].gameObject.name.Split(Separator);

				if (nodeSplit.Length > CharacterIndex)
				{
					string settingName = nodeSplit[SettingsIndex];

					// Nodes with no matching settings entry or a non-integer index are skipped.
					NumberPlateSettings numberPlateSettings = _settings.Find(x => x.Name == settingName);
					
					if (numberPlateSettings != null &&
					    int.TryParse(nodeSplit[CharacterIndex], out int letterIndex))
					{
						char letter = EmptyCharacter;

						// With "GEAR.CLUB" (9 characters), index 9 or more gives the blank
						// character.
						if (letterIndex < _registrationNumber.Length)
						{
							letter = _registrationNumber[letterIndex];
						}

						// Falls back to the blank glyph, and the node is left unchanged if neither
						// exists.
						if (numberPlateSettings.Uvs.TryGetValue(letter, out var uvs) ||
						    numberPlateSettings.Uvs.TryGetValue(EmptyCharacter, out uvs))
						{
							ProcessCharacter(objectsWithPlates[i].gameObject, uvs, ref meshes);
						}
					}		
				}
			}
		}
		
		private void EasterEgg()
		{
			if (_vehicleActor == null)
			{
				return;
			}

			// Replaces the registration text for actors with this name prefix, and the field keeps
			// the new value.
			if (_vehicleActor.name.StartsWith("Jamie ("))
			{
				_registrationNumber = "DRKDRIFTR";
			}
		}

		private static void ProcessCharacter(GameObject node, Rect uvs, ref List<Mesh> meshes)
		{
			MeshFilter meshFilter = node.GetComponentNoAlloc<MeshFilter>();
			Mesh originalSharedMesh = meshFilter.sharedMesh;
			
			//Check if the mesh has already been instantiated.
			if (originalSharedMesh != null && originalSharedMesh.GetInstanceID() >= 0)
			{
				// Reading mesh gives this filter its own copy, so edits do not reach the shared
				// asset.
				Mesh mesh = meshFilter.mesh;

				//Create a simple array with the UVs of the mesh
				Vector2[] uvsF = mesh.uv;

				for (int i = 0, length = uvsF.Length; i < length; ++i)
				{
					// Maps each UV into the rect as u*width+xMin: with rect (0.25, 0, 0.125, 0.5),
					// u = 1 becomes 0.375.
					uvsF[i] .Scale(uvs.size);
					uvsF[i] += uvs.min;
				}

				// Assigning back is needed because mesh.uv returns a copy.
				mesh.uv = uvsF;
			}
		}
	}
}
