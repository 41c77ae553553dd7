/*
 * Keeps a static list of every awake RaceFxManager, sorted from highest to lowest specialization
 * level, and answers vehicle FX queries from that list. Awake turns each manager's serialized
 * lists into lookup dictionaries and then registers it; OnDestroy unregisters it and then tears
 * those dictionaries down. Most getters return the first non-null value in list order. The Fill
 * methods let earlier managers claim a material GUID first, and later ones only add GUIDs that are
 * still missing. MaterialFxDescriptor groups a material's particle systems, and MaterialFxPair
 * links a serialized GUID string to one descriptor.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Physics;
using Drasario.Racing.RacingLine;
using Drasario.Racing.Vehicle.Rendering;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
	/// <summary>
	/// Descriptor containing all the FX (Particle Systems) that belongs to a certain Material. Can be front or rear.
	/// </summary>
	public class MaterialFxDescriptor : ScriptableObject
	{
		[SerializeField] private ParticleSystem _frontAxleGroundParticles;
		[SerializeField] private ParticleSystem _rearAxleGroundParticles;
		[SerializeField] private ParticleSystem _frontAxleGroundDriftParticles;
		[SerializeField] private ParticleSystem _rearAxleGroundDriftParticles;
		[SerializeField] private ParticleSystem _fxCollisionParticles;

		/// <summary>
		/// Copies the five ParticleSystem references from toCopy, so both descriptors point at the
		/// same particle system objects.
		/// </summary>
		public MaterialFxDescriptor(MaterialFxDescriptor toCopy)
		{
			FrontAxleGroundParticles = toCopy.FrontAxleGroundParticles;
			RearAxleGroundParticles = toCopy.RearAxleGroundParticles;
			FrontAxleGroundDriftParticles = toCopy.FrontAxleGroundDriftParticles;
			RearAxleGroundDriftParticles = toCopy.RearAxleGroundDriftParticles;
			FxCollisionParticles = toCopy.FxCollisionParticles;
		}

		public ParticleSystem FrontAxleGroundParticles { get => _frontAxleGroundParticles; set => _frontAxleGroundParticles = value; }
		public ParticleSystem RearAxleGroundParticles { get => _rearAxleGroundParticles; set => _rearAxleGroundParticles = value; }
		public ParticleSystem FrontAxleGroundDriftParticles { get => _frontAxleGroundDriftParticles; set => _frontAxleGroundDriftParticles = value; }
		public ParticleSystem RearAxleGroundDriftParticles { get => _rearAxleGroundDriftParticles; set => _rearAxleGroundDriftParticles = value; }
		public ParticleSystem FxCollisionParticles { get => _fxCollisionParticles; set => _fxCollisionParticles = value; }
	}

	[Serializable]
	public class MaterialFxPair : IDeletable
	{
		/// <summary>
		/// This one is mainly for editor purpose
		/// </summary>
		[SerializeField]
		[PhysicsMaterialGuid]
		private string _materialRef = string.Empty;
		/// <summary>
		/// Do not serialize.
		/// </summary>
		private Guid _materialGuid = Guid.Empty;
		/// <summary>
		/// Get from string serialized field
		/// </summary>
		public Guid MaterialGuid
		{
			get
			{
				// Guid.Empty doubles as "not parsed yet". When _materialRef does not parse,
				// TryParse leaves Guid.Empty, so the parse is retried on every access and the
				// property keeps returning Guid.Empty.
				if (_materialGuid == Guid.Empty)
					Guid.TryParse(_materialRef, out _materialGuid);
				return _materialGuid;
			}
		}
		[SerializeField]
		private MaterialFxDescriptor _groundFx;
		public MaterialFxDescriptor MaterialFxDescriptor { get => _groundFx; set => _groundFx = value; }

		/// <summary>
		/// Only the cached GUID and the descriptor reference are cleared. _materialRef stays, so a
		/// later MaterialGuid read parses it again.
		/// </summary>
		public void Delete()
		{
			_materialGuid = Guid.Empty;
			_groundFx = null;
		}
	}

	[UseVisualElements]
	public class RaceFxManager : MonoBehaviour
	{
		/// <summary>
		/// Read once in Awake to build _materialMap. Edits made after Awake are not seen by the
		/// static lookups.
		/// </summary>
		[SerializeField] private List<MaterialFxPair> _listMaterialFx = new List<MaterialFxPair>();
		[SerializeField] private List<MaterialTexturePair> _listMaterialWheelTexture = new List<MaterialTexturePair>();
		[SerializeField] private bool _wheelDirtyTexture = true;
		[SerializeField] private int _specializationLevel;
		[SerializeField] private ParticleSystem _brokenPartParticleSystem;
		[SerializeField] private VehicleSkidmarkRenderer _skidmarksRenderer;
		[SerializeField] private VehicleSkidmarkRenderer _offRoadSkidmarksRenderer;
		[SerializeField] private RacingLineDrawOptions _racingLineDrawOptions;
		[SerializeField] private VehicleFxSettings _vehicleFxSettings;

		/// <summary>
		/// Shared by all instances and ordered by _specializationLevel, highest first, so index 0
		/// is the most specialized manager.
		/// </summary>
		private static List<RaceFxManager> _currentManagers = new List<RaceFxManager>();

		/// <summary>
		/// Null before Awake and after OnDestroy. The static lookups read it on every registered
		/// manager, which is why registration happens only after it is built.
		/// </summary>
		private Dictionary<Guid, MaterialFxDescriptor> _materialMap;
		private Dictionary<Material, Pair<Texture2D, Texture2D>> _materialToWheelTexture;

		public int SpecializationLevel { get => _specializationLevel; set => _specializationLevel = value; }
		public List<MaterialFxPair> FxByMaterials => _listMaterialFx;
		public List<MaterialTexturePair> MaterialWheelTexture => _listMaterialWheelTexture;
		public bool WheelDirtyTexture { get => _wheelDirtyTexture; set => _wheelDirtyTexture = value; }
		public ParticleSystem BrokenPartParticleSystem { get => _brokenPartParticleSystem; set => _brokenPartParticleSystem = value; }
		public VehicleSkidmarkRenderer SkidmarksRenderer { get => _skidmarksRenderer; set => _skidmarksRenderer = value; }
		public VehicleSkidmarkRenderer OffRoadSkidmarksRenderer { get => _offRoadSkidmarksRenderer; set => _offRoadSkidmarksRenderer = value; }
		public RacingLineDrawOptions RacingLineDrawOptions { get => _racingLineDrawOptions; set => _racingLineDrawOptions = value; }

		public VehicleFxSettings VehicleFxSettings => _vehicleFxSettings;

		/// <summary>
		/// A duplicate is only logged and is still inserted, so the same manager can appear twice
		/// in the list.
		/// </summary>
		private static void AddToCurrentManagers(RaceFxManager managerToAdd)
		{
			if (_currentManagers.Contains(managerToAdd))
			{
				Debug.Log("Trying to add same RaceFxManager (" + managerToAdd + ") two times. That shouldn't happen.");
			}

			// The level is read once, at insertion. Setting SpecializationLevel afterwards does
			// not move the manager in the list.
			var managerSpecLevel = managerToAdd._specializationLevel;
			int index = 0;
			int managerCount = _currentManagers.Count;
			// Stops at the first entry with a strictly lower level, so equal levels keep their
			// arrival order. Example: levels [3,2,2,0] plus a new 2 stops at index 3, giving
			// [3,2,2,2,0].
			for (; index < managerCount && _currentManagers[index]._specializationLevel >= managerSpecLevel; index++) { }

			_currentManagers.Insert(index, managerToAdd);
		}
		private static void RemoveFromCurrentManagers(RaceFxManager managerToRemove)
		{
			_currentManagers.Remove(managerToRemove);
		}

		public static RaceFxManager GetMostSpecialized()
		{
			// Returns null when no manager has run Awake yet.
			return _currentManagers.Count == 0 ? null : _currentManagers[0];
		}

		/// <summary>
		/// Edits the caller's dictionary in place, so it must not be null. Keys already present are
		/// never overwritten, which means the caller's own entries and then the most specialized
		/// manager win for each GUID.
		/// </summary>
		public static void FillMaterialGroundFxMap(ref Dictionary<Guid, ParticleSystem> materialFxMap, bool isFrontWheel)
		{
			int count = _currentManagers.Count;
			for (int i = 0; i < count; i++)
				_currentManagers[i].FillOrCompleteMaterialGroundFxMap(ref materialFxMap, isFrontWheel);
		}

		public static void FillMaterialDriftFxMap(ref Dictionary<Guid, ParticleSystem> materialFxMap, bool isFrontWheel)
		{
			int count = _currentManagers.Count;
			for (int i = 0; i < count; i++)
				_currentManagers[i].FillOrCompleteMaterialDriftFxMap(ref materialFxMap, isFrontWheel);
		}

		public static void FillMaterialCollisionFxMap(ref Dictionary<Guid, ParticleSystem> materialFxMap)
		{
			int count = _currentManagers.Count;
			for (int i = 0; i < count; i++)
				_currentManagers[i].FillOrCompleteMaterialCollisionFxMap(ref materialFxMap);
		}

		/// <summary>
		/// We don't rely on material collision maps since we only have one broken part FX that is most specialized (= last car performance level).
		/// </summary>
		/// <param name="brokenPartParticleSystems"></param>
		public static void FillBrokenPartParticleSystems(ref List<ParticleSystem> brokenPartParticleSystems)
		{
			// Appends without clearing the list or removing duplicates. Every non-null broken-part
			// system is added, most specialized first, so element 0 of the new entries comes from
			// the highest level.
			int count = _currentManagers.Count;
			for (int i = 0; i < count; i++)
			{
				ParticleSystem particleSystem = _currentManagers[i].BrokenPartParticleSystem;
				if (particleSystem != null)
					brokenPartParticleSystems.Add(particleSystem);
			}
		}

		public static VehicleFxSettings GetVehicleFxSettings()
		{
			// Returns the settings of the most specialized manager that has any, or null.
			int managersCount = _currentManagers.Count;
			for (int i = 0; i < managersCount; i++)
			{
				if (_currentManagers[i].VehicleFxSettings != null)
					return _currentManagers[i].VehicleFxSettings;
			}

			return null;
		}

		public static ParticleSystem GetGroundParticleSystemByMaterialType(Guid wantedMaterialGuid, bool isFrontWheel)
		{
			MaterialFxDescriptor fxDescriptor = null;
			ParticleSystem wantedParticleFX = null;
			// Keeps searching less specialized managers when a descriptor is found but lacks that
			// axle's system. TryGetValue resets fxDescriptor to null on a miss, so the loop ends
			// only when both a descriptor and its particle system are found.
			for (int i = 0, max = _currentManagers.Count; (wantedParticleFX == null || fxDescriptor == null) && i < max; i++)
			{
				// without evaluation of TryGetValue to false (default for system.object but null for MonoBehaviour)
				_currentManagers[i]._materialMap.TryGetValue(wantedMaterialGuid, out fxDescriptor);
				if (fxDescriptor != null)
				{
					wantedParticleFX = isFrontWheel ? fxDescriptor.FrontAxleGroundParticles : fxDescriptor.RearAxleGroundParticles;
				}
			}

			if (wantedParticleFX != null)
				RemoveFromEnvMap(wantedParticleFX);

			return wantedParticleFX;
		}

		public static ParticleSystem GetDriftParticleSystemByMaterialType(Guid wantedMaterialGuid, bool isFrontWheel)
		{
			// An empty GUID is rejected with a warning before any manager is searched.
			if (wantedMaterialGuid == Guid.Empty)
			{
				Drasario.Common.Logger.LogWarning("RaceFxManager", "Empty material GUID");
				return null;
			}

			MaterialFxDescriptor fxDescriptor = null;
			ParticleSystem wantedParticleFX = null;
			for (int i = 0, max = _currentManagers.Count; (wantedParticleFX == null || fxDescriptor == null) && i < max; i++)
			{
				// without evaluation of TryGetValue to false (default for system.object but null for MonoBehaviour)
				_currentManagers[i]._materialMap.TryGetValue(wantedMaterialGuid, out fxDescriptor);
				if (fxDescriptor != null)
				{
					wantedParticleFX = isFrontWheel ? fxDescriptor.FrontAxleGroundDriftParticles : fxDescriptor.RearAxleGroundDriftParticles;
				}
			}

			if (wantedParticleFX != null)
				RemoveFromEnvMap(wantedParticleFX);
			return wantedParticleFX;
		}

		public static VehicleSkidmarkRenderer GetSkidmarksRenderer()
		{
			VehicleSkidmarkRenderer skidmarks = null;
			// The first manager with a non-null renderer wins. The loop stops as soon as one is
			// found.
			for (int i = 0, count = _currentManagers.Count; skidmarks == null && i < count; i++)
			{
				skidmarks = _currentManagers[i].SkidmarksRenderer;
			}

			return skidmarks;
		}

		public static VehicleSkidmarkRenderer GetOffRoadSkidmarksRenderer()
		{
			VehicleSkidmarkRenderer skidmarks = null;
			for (int i = 0, count = _currentManagers.Count; skidmarks == null && i < count; i++)
			{
				skidmarks = _currentManagers[i].OffRoadSkidmarksRenderer;
			}

			return skidmarks;
		}

		public static RacingLineDrawOptions GetRacingLineDrawOptions()
		{
			RacingLineDrawOptions racingLineDrawOptions = null;
			// The assignment sits in the loop's increment step. With i = 0 the first manager's
			// options are assigned and i becomes 1; the condition then ends the loop if they are
			// non-null, so the result is the first non-null value.
			for (int i = 0; racingLineDrawOptions == null && i < _currentManagers.Count; racingLineDrawOptions = _currentManagers[i].RacingLineDrawOptions, i++) { }

			return racingLineDrawOptions;
		}

		public static Pair<Texture2D, Texture2D> GetWheelTextureByMaterialGuid(Material material)
		{
			Pair<Texture2D, Texture2D> wheelTexture = null;
			for (int i = 0; wheelTexture == null && i < _currentManagers.Count; i++)
			{
				RaceFxManager manager = _currentManagers[i];
				// A null material never matches, so the result stays null. A match returns the
				// texture and bump-map pair built from MaterialWheelTexture in Awake.
				if (material != null && manager._materialToWheelTexture.ContainsKey(material))
				{
					wheelTexture = manager._materialToWheelTexture[material];
				}
			}

			return wheelTexture;
		}

		public static bool GetWheelDirtyTextureEnable()
		{
			// Reads the last entry, the manager with the lowest specialization level. Returns
			// false when no manager is registered.
			return _currentManagers.Count > 0 ? _currentManagers[_currentManagers.Count - 1].WheelDirtyTexture : false;
		}

		private static void RemoveFromEnvMap(ParticleSystem rootParticleSystem)
		{
			ParticleSystem[] childrenParticleSystems = rootParticleSystem.GetComponentsInChildren<ParticleSystem>(true);
			for (int i = 0; i < childrenParticleSystems.Length; i++)
			{
			}
		}

		private void OnDestroy()
		{
			// Unregistering comes first, so static lookups stop reaching this instance before its
			// dictionaries are set to null below.
			RemoveFromCurrentManagers(this);

			if (_listMaterialFx != null)
			{
				foreach (var materialFxPair in _listMaterialFx)
				{
					materialFxPair.Delete();
				}

				_listMaterialFx.Clear();
				_listMaterialFx = null;
			}

			if (_listMaterialWheelTexture != null)
			{
				foreach (var materialTexturePair in _listMaterialWheelTexture)
				{
					materialTexturePair.Delete();
				}

				_listMaterialWheelTexture.Clear();
				_listMaterialWheelTexture = null;
			}

			_brokenPartParticleSystem = null;
			_skidmarksRenderer = null;
			_offRoadSkidmarksRenderer = null;

			if (_materialMap != null)
			{
				_materialMap.Clear();
				_materialMap = null;
			}

			if (_materialToWheelTexture != null)
			{
				_materialToWheelTexture.Clear();
				_materialToWheelTexture = null;
			}
		}

		private void Awake()
		{
			// Both dictionaries are built before AddToCurrentManagers at the end of Awake. The
			// static getters dereference them without checking for null.
			_materialMap = new Dictionary<Guid, MaterialFxDescriptor>();
			for (int i = 0; i < _listMaterialFx.Count; i++)
			{
				Guid listMaterialGuid = _listMaterialFx[i].MaterialGuid;
				// For a repeated GUID the first pair is kept and the later ones are logged. Every
				// pair whose reference string fails to parse maps to Guid.Empty, so only the first
				// of those can be stored.
				if (!_materialMap.ContainsKey(listMaterialGuid))
				{
					// A pair with no descriptor is logged and skipped, which leaves its GUID free
					// for a later pair in the list.
					if (_listMaterialFx[i].MaterialFxDescriptor != null)
					{
						_materialMap.Add(listMaterialGuid, _listMaterialFx[i].MaterialFxDescriptor);
					}
					else
					{
						IDrasarioLogger.LogError<RacingTags.Vehicle>($"RaceFxManager: MaterialFxDescriptor is null for GUID {listMaterialGuid}");
					}
				}
				else
				{
					IDrasarioLogger.LogError<RacingTags.Vehicle>($"RaceFxManager: GUID {listMaterialGuid} has already been added to materialMap");
				}
			}

			_materialToWheelTexture = new Dictionary<Material, Pair<Texture2D, Texture2D>>();
			for (int i = 0; i < _listMaterialWheelTexture.Count; i++)
			{
				// Dictionary.Add throws on a Material that is already a key, whereas the GUID loop
				// above only logs. An exception here would end Awake before the manager registers.
				_materialToWheelTexture.Add(_listMaterialWheelTexture[i].Material, new Pair<Texture2D, Texture2D>(_listMaterialWheelTexture[i].Texture, _listMaterialWheelTexture[i].BumpMap));
			}

			AddToCurrentManagers(this);
		}

		/// <summary>
		/// Adds a GUID only if the map lacks it and this manager's descriptor has a non-null system
		/// for the requested axle. That lets a less specialized manager fill in an axle that a more
		/// specialized descriptor leaves empty.
		/// </summary>
		private void FillOrCompleteMaterialGroundFxMap(ref Dictionary<Guid, ParticleSystem> materialFxMap, bool isFrontWheel)
		{
			foreach (var materialMapPair in _materialMap)
			{
				if (!materialFxMap.TryGetValue(materialMapPair.Key, out _))
				{
					var particleSystem = isFrontWheel ? materialMapPair.Value.FrontAxleGroundParticles : materialMapPair.Value.RearAxleGroundParticles;
					if (particleSystem != null)
						materialFxMap.Add(materialMapPair.Key, particleSystem);
				}
			}
		}

		private void FillOrCompleteMaterialDriftFxMap(ref Dictionary<Guid, ParticleSystem> materialFxMap, bool isFrontWheel)
		{
			foreach (var materialMapPair in _materialMap)
			{
				if (!materialFxMap.TryGetValue(materialMapPair.Key, out _) && materialMapPair.Value.FrontAxleGroundDriftParticles != null)
				{
					var particleSystem = isFrontWheel ? materialMapPair.Value.FrontAxleGroundDriftParticles : materialMapPair.Value.RearAxleGroundDriftParticles;
					if (particleSystem != null)
						materialFxMap.Add(materialMapPair.Key, particleSystem);
				}
			}
		}

		private void FillOrCompleteMaterialCollisionFxMap(ref Dictionary<Guid, ParticleSystem> materialFxMap)
		{
			foreach (var materialMapPair in _materialMap)
			{
				// Same rule for collisions: the first manager, in list order, whose descriptor has
				// a non-null collision system supplies that GUID's entry.
				if (!materialFxMap.TryGetValue(materialMapPair.Key, out _) && materialMapPair.Value.FxCollisionParticles != null)
					materialFxMap.Add(materialMapPair.Key, materialMapPair.Value.FxCollisionParticles);
			}
		}
	}
}
