/*
 * Unity component that holds two racing line containers set in the inspector, one plain and one
 * reversed, and exposes each through a read-only property.
 */
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;

namespace Drasario.RacingLine.DOTS
{

	public class RacingLineDOTSComponent : MonoBehaviour
	{
		/// <summary>
		/// Only the inspector sets these fields; nothing in this class assigns them.
		/// </summary>
		[SerializeField] private SerializedRacingLineContainer _serializedRacingLineContainer;
		[SerializeField] private SerializedRacingLineContainer _serializedReversedRacingLineContainer;

		public SerializedRacingLineContainer RacingLine => _serializedRacingLineContainer;
		public SerializedRacingLineContainer ReversedRacingLine => _serializedReversedRacingLineContainer;
	}
}
