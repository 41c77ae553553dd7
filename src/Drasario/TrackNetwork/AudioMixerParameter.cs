using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// AudioMixerParameter class.
	/// </summary>
	[Serializable]
	public class AudioMixerParameter
	{
		#region Properties
		/// <summary>
		/// Curve.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private AnimationCurve _curve;

		/// <summary>
		/// Name.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private string _name;

		/// <summary>
		/// Curve.
		/// </summary>
		public AnimationCurve Curve
		{
			get
			{
				return _curve;
			}
			set
			{
				_curve = value;
			}
		}

		/// <summary>
		/// Name.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}
		#endregion Properties

		/// <summary>
		/// Constructor.
		/// </summary>
		public AudioMixerParameter()
		{
			// Maps 0 to -80 and 400 to 0, a volume rise in decibels from silence to full level as
			// the input grows.
			var keyframes = new[] { new Keyframe(0, -80), new Keyframe(400, 0) };
			_curve = new AnimationCurve(keyframes);
		}
	}
}
