#region using

using System;

#endregion

namespace Drasario.Racing.Racer
{
	/// <summary>
	/// A simple struct representing a marker made by a racer
	/// </summary>
	public readonly struct RacerMarkerStackElement : IEquatable<RacerMarkerStackElement>
	{
		/// <summary>
		/// Sentinel with index -1 and currentLap -1, values no real stacked marker carries.
		/// </summary>
		public static readonly RacerMarkerStackElement NULL = new RacerMarkerStackElement(-1, false, 0, -1);

		#region Members

		/// <summary>
		/// Index by which the element is present in the marker sequence
		/// </summary>
		public readonly int index;

		/// <summary>
		/// Is the racer passing in the direction of the marker or not.
		/// </summary>
		public readonly bool wrongWay;

		/// <summary>
		/// Absolute time given by the Dynamics of the Vehicle since the object creation
		/// </summary>
		public readonly float time;

		/// <summary>
		/// Current lap the vehicle was at the moment this was created  
		/// </summary>
		public readonly int currentLap;

		#endregion 

		#region Constructors

		public RacerMarkerStackElement(int index, bool wrongWay, float time, int currentLap)
		{
			this.index		= index;
			this.wrongWay	= wrongWay;
			this.time		= time;
			this.currentLap = currentLap;
		}
		
		#endregion

		/// <summary>
		/// Equality compares all four fields, so the same marker crossed at another time or lap
		/// counts as a different element.
		/// </summary>
		public bool Equals(RacerMarkerStackElement other) => this == other;
		
		public override bool Equals(object obj)
		{
			// Casts without a type check, so a null or an object of another type throws instead of
			// returning false.
			var racerMarkerStackElement = (RacerMarkerStackElement)obj;

			return this == racerMarkerStackElement;
		}
		
		/// <summary>
		/// Hashes on index alone; equal elements share an index, so this agrees with ==.
		/// </summary>
		public override int GetHashCode() =>  index;

		#region Overloading operator

		public static bool operator == (RacerMarkerStackElement lhs, RacerMarkerStackElement rhs) 
			=> lhs.index == rhs.index && lhs.wrongWay == rhs.wrongWay && lhs.time == rhs.time && lhs.currentLap == rhs.currentLap;

		public static bool operator != (RacerMarkerStackElement lhs, RacerMarkerStackElement rhs) 
			=> lhs.index != rhs.index || lhs.wrongWay != rhs.wrongWay || lhs.time != rhs.time || lhs.currentLap != rhs.currentLap;
		
		#endregion
	}
}
