/*
 * Abstract base for race mode setups: each subclass names its game mode and clones itself, while
 * the base holds optional highway traffic data. Traffic is enabled exactly when that data is
 * present, and TryGetTrafficSettings resolves it into TrafficSettings through the container
 * registered on the DatabaseManager.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Traffic;
using Drasario.Serialization;

using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
	[UseVisualElements]
	public abstract class IRaceModeSetup
	{
		public abstract ProjectSpecificGameMode GameMode { get; }

		public abstract IRaceModeSetup Clone();

		public bool EnableHighwayTraffic => _trafficDataSetup != null;

		public IRaceModeSetup(){}

		public IRaceModeSetup(in IRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride)
		{
			// Keeps the source's traffic setup unless a non-null override is given, so clones can
			// swap traffic without touching the original.
			_trafficDataSetup = trafficDataSetupOverride != null ? trafficDataSetupOverride : other._trafficDataSetup;
		}

		[Header("Highway Traffic")]
		[DtdSerializeField][OptionalModule]
		private TrafficDataSetup _trafficDataSetup;

		/// <summary>
		/// Absent traffic data returns false silently; an invalid id, a missing container or an
		/// unknown id each log an error and return false with null settings.
		/// </summary>
		public bool TryGetTrafficSettings(out TrafficSettings trafficSettings)
		{
			trafficSettings = null;
			if (_trafficDataSetup == null)
			{
				return false;
			}

			UniqueId trafficSettingsId = _trafficDataSetup.TrafficSettingsUniqueId;
			if (trafficSettingsId == UniqueId.Invalid)
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>("Can't find a vehicle preset for IA, you need to verify the race description !");
				trafficSettings = null;
				return false;
			}

			TrafficSettingsContainer container = DatabaseManager.Instance.GetScriptableObject<TrafficSettingsContainer>();
			if (container == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>("Can't find the [TrafficSettingsContainer], please add it to the DatabaseManager !");
				trafficSettings = null;
				return false;
			}

			if (!container.TryGetTrafficSetting(trafficSettingsId, out trafficSettings))
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"Can't find the [TrafficSettings] for the id [{trafficSettingsId}] !");
				trafficSettings = null;
				return false;
			}

			return true;
		}
	}
}
