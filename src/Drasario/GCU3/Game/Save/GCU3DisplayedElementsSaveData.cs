/*
 * Records which one-time screens and items the player has already seen: store content IDs, the CGU
 * and HDR screens, graphics mode selection and the credits. The credits flag raises
 * CreditsFullyDisplayed only when it first turns true. Serialize writes or reads its own version
 * byte before the fields, and it does so without a versioned base class. The settings class leaves
 * new data at its field defaults.
 */
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Drasario.GCU3.Game.Save
{
	public sealed class GCU3DisplayedElementsSaveData : ISaveData
	{
		public event Action CreditsFullyDisplayed
		{
			add
			{
				// Removing the handler before adding it means that subscribing the same delegate
				// twice still registers it only once.
				_creditsFullyDisplayedEvent -= value;

				_creditsFullyDisplayedEvent += value;
			}
			remove
			{
				_creditsFullyDisplayedEvent -= value;
			}
		}

		public List<DrasarioGUID> StoreContentDisplayed { get { return _storeContentDisplayed; } }

		public bool CGUDisplayed
		{
			get { return _cguDisplayed; }
			set { _cguDisplayed = value; }
		}

		public bool HDRDisplayed
		{
			get { return _hdrDisplayed; }
			set { _hdrDisplayed = value; }
		}

		public bool GraphicsModeSelectionDisplayedisplayed
		{
			get { return _graphicsModeSelectionDisplayed; }
			set { _graphicsModeSelectionDisplayed = value; }
		}

		public bool AreCreditsFullyDisplayed
		{
			get { return _areCreditsFullyDisplayed; }
			set
			{
				// This fires only on a false-to-true change and runs before the field is set, so
				// handlers still read false. For example, assigning true twice fires the event
				// once. Reset and deserialization write the field directly and never raise it.
				if (!_areCreditsFullyDisplayed && value)
				{
					_creditsFullyDisplayedEvent?.Invoke();
				}

				_areCreditsFullyDisplayed = value;
			}
		}

		public void Reset()
		{
			_storeContentDisplayed = new List<DrasarioGUID>();

			_cguDisplayed = false;
			_hdrDisplayed = false;
			_graphicsModeSelectionDisplayed = false;

			_areCreditsFullyDisplayed = false;
		}

		public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			HandleVersion(serializer);

			// The credits flag is stored under the key "CreditsFullyDisplayed" from nameof, and
			// graphics mode selection comes last with a literal key.
			serializer.SerializeObjects(ref _storeContentDisplayed, nameof(StoreContentDisplayed));
			serializer.Serialize(ref _cguDisplayed, nameof(CGUDisplayed));
			serializer.Serialize(ref _hdrDisplayed, nameof(HDRDisplayed));
			serializer.Serialize(ref _areCreditsFullyDisplayed, nameof(CreditsFullyDisplayed));
			serializer.Serialize(ref _graphicsModeSelectionDisplayed, "GraphicsModeSelectionDisplayed");
		}

		private void HandleVersion(ISerializer serializer)
		{
			// When writing, this stamps CURRENT_VERSION (2). When reading, the stored byte
			// overwrites _serializedVersion.
			if (serializer.IsWriting())
			{
				_serializedVersion = CURRENT_VERSION;
			}

			serializer.Serialize(ref _serializedVersion, "v");
		}

		private bool _cguDisplayed;
		private bool _hdrDisplayed;
		private bool _graphicsModeSelectionDisplayed;
		private bool _areCreditsFullyDisplayed;

		private byte _serializedVersion = CURRENT_VERSION;

		private List<DrasarioGUID> _storeContentDisplayed = new List<DrasarioGUID>();

		private Action _creditsFullyDisplayedEvent;

		private static readonly byte CURRENT_VERSION = 2;
	}

	[UseVisualElements]
	public sealed class GCU3DisplayedElementsSaveModuleSettings : ISaveModuleSettings
	{
		/// <summary>
		/// The body is empty, so the passed data keeps the state set by its field initializers.
		/// </summary>
		public void CreateNew(ref GCU3DisplayedElementsSaveData saveData)
		{
		}
	}
}
