/*
 * Sets up and stores the analytics state of a save, which is the player's consent flag and a
 * session counter. The settings class holds inspector-set defaults and copies them into the data
 * through CreateNew. The data class can Reset to consent on and session 0. It serializes both
 * values by key, and SetNextSessionId advances the counter by one.
 */
using Drasario.Game.Save;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
	public sealed class GCU3AnalyticsSaveModuleSettings : ISaveModuleSettings
	{
		public bool DefaultConsentToAnalytics { get { return _defaultConsentToAnalytics; } }
		public int DefaultSessionId { get { return _defaultSessionId; } }

		/// <summary>
		/// Writes into the existing object and does not allocate one, so saveData must already be
		/// non-null.
		/// </summary>
		public void CreateNew(ref GCU3AnalyticsSaveData saveData)
		{
			saveData.ConsentToAnalytics = _defaultConsentToAnalytics;
			saveData.SessionId = _defaultSessionId;
		}

		[SerializeField]
		private bool _defaultConsentToAnalytics;

		[SerializeField]
		private int _defaultSessionId;
	}

	public sealed class GCU3AnalyticsSaveData : IVersionnedSaveData<GCU3PlayerSaveVersions>
	{
		public bool ConsentToAnalytics
		{
			get { return _consentToAnalytics; }
			set { _consentToAnalytics = value; }
		}
		public int SessionId
		{
			get { return _sessionId; }
			set { _sessionId = value; }
		}

		public override void Reset()
		{
			_consentToAnalytics = true;

			_sessionId = 0;
		}

		protected override void SerializeVersionned(ISerializer serializer, GCU3PlayerSaveVersions serializedVersion)
		{
			serializer.Serialize(ref _consentToAnalytics, "consentToAnalytics");
			serializer.Serialize(ref _sessionId, "sessionId");
		}

		//
		// Public Methods
		//
		public void SetNextSessionId()
		{
			// In C#'s default unchecked context, incrementing past int.MaxValue wraps to
			// int.MinValue.
			_sessionId++;
		}

		private bool _consentToAnalytics = true;
		private int _sessionId;
	}
}
