using System;
using System.Collections.Generic;
using Drasario.Serialization;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// TrackAudio class.
	/// </summary>
	[Serializable]
	public class TrackAudio
	{
		#region Properties
		/// <summary>
		/// Locators.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private List<AudioLocator> _locators;

		/// <summary>
		/// Mixer.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private AudioMixer _mixer;

		/// <summary>
		/// VehiculeSpeedMixerParameters.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private List<AudioMixerParameter> _vehiculeSpeedMixerParameters;

		/// <summary>
		/// WooshMinDistance.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private float _wooshMinDistance = 24;

		/// <summary>
		/// Locators.
		/// </summary>
		public List<AudioLocator> Locators
		{
			get
			{
				return _locators;
			}
			set
			{
				_locators = value;
			}
		}

		/// <summary>
		/// Mixer.
		/// </summary>
		public AudioMixer Mixer
		{
			get
			{
				return _mixer;
			}
			set
			{
				_mixer = value;
			}
		}

		/// <summary>
		/// VehiculeSpeedMixerParameters.
		/// </summary>
		public List<AudioMixerParameter> VehiculeSpeedMixerParameters
		{
			get
			{
				return _vehiculeSpeedMixerParameters;
			}
			set
			{
				_vehiculeSpeedMixerParameters = value;
			}
		}

		/// <summary>
		/// WooshMinDistance.
		/// </summary>
		public float WooshMinDistance
		{
			get
			{
				return _wooshMinDistance;
			}
			set
			{
				_wooshMinDistance = value;
			}
		}
		#endregion Properties

		/// <summary>
		/// Constructor.
		/// </summary>
		public TrackAudio()
		{
			_locators = new List<AudioLocator>();
			_vehiculeSpeedMixerParameters = new List<AudioMixerParameter>();
		}

		/// <summary>
		/// Get a locator by its name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The locator or <code>null</code> if not found.</returns>
		public AudioLocator GetLocator(string name)
		{
			for (int i = 0; i < _locators.Count; i++)
			{
				AudioLocator locator = _locators[i];
				// Returns the first locator with that name, or null if none is found. Names are
				// compared exactly, case-sensitive and ordinal.
				if (locator.Name == name)
				{
					return locator;
				}
			}

			return null;
		}
	}
}
