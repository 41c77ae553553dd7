using System.Collections.Generic;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Dtd;
using Drasario.TrackCommon.Track;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// A scriptable object that contains all details about the Environment of a Track.
	/// </summary>
	[StaticConstructorAttribute]
	public class TrackEnvironment : DtdScriptableObject<TrackEnvironment.Environment>, ITrackEnvironment, IAssetRefContainer
	{
		#region Public Members

		#region Environment Properties

		/// <summary>
		/// Gets or sets The RoadMaterial.
		/// </summary>
		public Material RoadMaterial
		{
			// Every property reads and writes through Instance, so the values live in the
			// serialized Environment rather than on this asset, and a set is stored with that
			// data.
			get => Instance._roadMaterial;
			set => Instance._roadMaterial = value;
		}

		/// <summary>
		/// Gets or sets the material for the collision of the Road
		/// </summary>
		public Material RoadColMaterial
		{
			get => Instance._roadColMaterial;
			set => Instance._roadColMaterial = value;
		}

		/// <summary>
		/// Gets or sets the material for the collision of the Vehicle
		/// </summary>
		public Material VehicleColMaterial
		{
			get => Instance._vehicleColMaterial;
			set => Instance._vehicleColMaterial = value;
		}

		/// <summary>
		/// Gets or sets the Road Blockers of the Track.
		/// </summary>
		public TrackRoadBlockers RoadBlockers
		{
			get => Instance._roadBlockers;
			set => Instance._roadBlockers = value;
		}

		/// <summary>
		/// Gets or sets The ElectricalPoles.
		/// </summary>
		public List<ElectricalPole> ElectricalPoles
		{
			get => Instance._electricalPoles;
			set => Instance._electricalPoles = value;
		}

		/// <summary>
		/// Gets or sets the RoadSignage.
		/// </summary>
		public RoadSignage RoadSignage
		{
			get => Instance._roadSignage;
			set => Instance._roadSignage = value;
		}

		/// <summary>
		/// Gets or sets the Audio.
		/// </summary>
		public TrackAudio Audio
		{
			get => Instance._audio;
			set => Instance._audio = value;
		}

		/// <summary>
		/// ExtrasWidth
		/// </summary>
		public float ExtrasWidth
		{
			get => Instance._extrasWidth;
			set => Instance._extrasWidth = value;
		}

		/// <summary>
		/// ModelsMaxWidth
		/// </summary>
		public float ModelsMaxWidth
		{
			get => Instance._modelsMaxWidth;
			set => Instance._modelsMaxWidth = value;
		}

		#endregion

		#region Methods

		protected virtual void OnEnable()
		{
		}

		/// <summary>
		/// Finds the electrical pole corresponding to the given model.
		/// </summary>
		/// <param name="model">The model of the electrical pole.</param>
		/// <returns>The electrical pole, or null if not found.</returns>
		public ElectricalPole FindElectricalPole(GameObject model)
		{
			// Linear scan in list order; if several poles compile to the same model, the first one
			// wins.
			for (int idx = 0; idx < Instance._electricalPoles.Count; ++idx)
			{
				ElectricalPole pole = Instance._electricalPoles[idx];
				// Matches by reference against the compiled object of each pole's model, not
				// against the source asset reference.
				if (pole.Model.GetCompiledObject() == model)
				{
					return pole;
				}
			}

			// No match, and an empty pole list, both give null, so callers must check for it.
			return null;
		}

		#endregion

		#endregion

		/// <summary>
		/// All EnvironmentData related to the Track.
		/// </summary>
		public class Environment : Common.IDtdVersionable
		{
			//Environment variables
			[DtdSerializeField][SerializeField][HideInInspector]
			public Material _roadMaterial;
			[DtdSerializeField][SerializeField][HideInInspector]
			public Material _roadColMaterial;
			[DtdSerializeField][SerializeField][HideInInspector]
			public Material _vehicleColMaterial;

			[DtdSerializeField][SerializeField][HideInInspector]
			public List<ElectricalPole> _electricalPoles;
			[DtdSerializeField][SerializeField][HideInInspector]
			public RoadSignage _roadSignage;
			[DtdSerializeField][SerializeField][HideInInspector]
			public TrackAudio _audio;
			[DtdSerializeField][SerializeField][HideInInspector]
			public TrackRoadBlockers _roadBlockers;

			/// <summary>
			/// Defaults are field initializers, so a new Environment starts at 64 and 250 until
			/// serialized data overrides them.
			/// </summary>
			[DtdSerializeField][SerializeField][HideInInspector]
			public float _extrasWidth = 64.0f;

			[DtdSerializeField][SerializeField][HideInInspector]
			public float _modelsMaxWidth = 250.0f;

			/// <summary>
			/// Constructor
			/// </summary>
			public Environment()
			{
				// The constructor fills every reference member except the materials, so signage,
				// audio, poles and blockers are never null on a fresh instance, while the three
				// materials start out null.
				_roadSignage = new RoadSignage();
				_audio = new TrackAudio();
				_electricalPoles = new List<ElectricalPole>();
				_roadBlockers = new TrackRoadBlockers();
			}

			/// <summary>
			/// Manage versionning.
			/// </summary>
			public void Versionning()
			{
			}

			#region IDtdVersionnable Interface

			/// <summary>
			/// Versionning runs before every serialization, so anything added to it must be safe to
			/// repeat on each save.
			/// </summary>
			void Common.IDtdVersionable.OnBeforeSerialize()
			{
				Versionning();
			}
			void Common.IDtdVersionable.OnAfterDeserialize(int version)
			{

			}
			#endregion
		}

		public void GetAssetRefs(List<AssetRef> assetRefs)
		{
		}

		int ITrackEnvironment.GetInstanceID()
		{
			// Explicit implementations forward to the Unity object so interface callers get the
			// asset's own instance ID and name.
			return base.GetInstanceID();
		}

		string ITrackEnvironment.name
		{
			get { return base.name; }
		}

	}
}
