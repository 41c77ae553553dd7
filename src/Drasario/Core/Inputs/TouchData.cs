/*
 * Holds one touch's finger id, screen position, per-frame delta, phase and pressure behind
 * read-only properties. Reset overwrites all five fields in place, so a single instance can be
 * refilled and reused rather than allocating a new one. The parameterless constructor leaves
 * finger id -1, both vectors zero and pressure 1.
 */
using UnityEngine;


namespace Drasario.Core.Inputs
{
	/* @description Class storing the Touch data: position/phase/etc.
	 * \n [Optimized by design] */
	public class TouchData
	{
		// Members.
		private int						_fingerId		= -1;
		private Vector2					_position		= Vector2.zero;
		private Vector2					_deltaPosition	= Vector2.zero;
		private	TouchPhase				_phase;
		/// <summary>
		/// Pressure defaults to 1 so that a touch built without pressure data reads as a full
		/// press.
		/// </summary>
		private	float					_pressure		= 1.0f;

		// Accessors.
		public	int						FingerId
		{
			get { return _fingerId; }
		}

		public	Vector2					Position
		{
			get { return _position; }
		}

		public	Vector2		 			DeltaPosition
		{
			get { return _deltaPosition; }
		}

		public	TouchPhase				Phase
		{
			get { return _phase; }
		}

		public	float					Pressure
		{
			get { return _pressure; }
		}


		//-------------- Constructors --------------


		public TouchData()
		{}

		public TouchData(int fingerId, Vector2 position, Vector2 deltaPosition, TouchPhase phase, float pressure)
		{
			_fingerId		= fingerId;
			_position		= position;
			_deltaPosition	= deltaPosition;
			_phase			= phase;
			_pressure		= pressure;
		}

		/// <summary>
		/// Performs the same assignments as the five-argument constructor; it does no validation,
		/// so any finger id or phase is stored as given.
		/// </summary>
		public void		Reset(int fingerId, Vector2 position, Vector2 deltaPosition, TouchPhase phase, float pressure)
		{
			_fingerId		= fingerId;
			_position		= position;
			_deltaPosition	= deltaPosition;
			_phase			= phase;
			_pressure		= pressure;
		}
	}
}
