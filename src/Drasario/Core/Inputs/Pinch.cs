/*
 * Two-finger pinch state: phase, both finger positions, and magnitude and position with their
 * deltas.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
	public struct Pinch
	{
		public enum PinchPhase
		{
			None,
			Began,
			Hold,
			Ended
		}

		public PinchPhase phase;
		public Vector2 finger1Position;
		public Vector2 finger2Position;
		public float magnitude;
		public float deltaMagnitude;
		public Vector2 position;
		public Vector2 deltaPosition;
	}
}
