using Drasario.Ai.DOTS;
using Unity.Entities;
using Unity.Physics;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
	/// <summary>
	/// Group of elements related to how the heatmap is computed for each driver.
	/// (Based on Driver followed narrow intersection)
	/// </summary>
	
	/// <summary>
	/// Component representing the center of the heatmap of each driver.
	/// </summary>
	public struct HeatMapOwnerLocationData
	{
		/// <summary>
		/// The index of the center in the track,
		/// </summary>
		public byte centerIndex;
		
		/// <summary>
		/// Value between 0 & 255
		/// </summary>
		public byte halfWidthOffset;

		/// <summary>
		/// Pack edge informations.
		/// </summary>
		/// <param name="center">The raw center value.</param>
		/// <param name="halfWidth">The half width computed with the track width.</param>
		public HeatMapOwnerLocationData(int center, int halfWidth)
		{
			// The int values are truncated to a byte, so anything outside 0 to 255 wraps, e.g. 260
			// becomes 4.
			centerIndex = (byte)center;
			halfWidthOffset = (byte)halfWidth;
		}
		
		/// <summary>
		/// Pack edge informations.
		/// </summary>
		/// <param name="center">The center value.</param>
		/// <param name="halfWidth">The half width value.</param>
		public  HeatMapOwnerLocationData(byte center, byte halfWidth)
		{
			// Byte overload stores values as given, with no truncation.
			centerIndex = center;
			halfWidthOffset = halfWidth;
		}
	}

	/// <summary>
	/// Component representing the track information, needed to build a map for each driver's heatmap.
	/// </summary>
	public struct MapTrackData
	{
		/// <summary>
		/// Width of the track
		/// </summary>
		public float width;

		/// <summary>
		/// What's the distance between the left side of the road path and the constraint.
		/// By default, this value is equal to width, but it could change depending of the vehicle (Exp: Motorbike, different than a car)
		/// </summary>
		public float leftLimit;

		/// <summary>
		/// The closest track path point index from the driver.
		/// </summary>
		public byte pathCenterIndex;

		/// <summary>
		/// Component representing the track information, needed to build a map for each driver's heatmap.
		/// </summary>
		/// <param name="width">Width of the track.</param>
		/// <param name="leftLimit">What's the distance between the left side of the road path and the constraint</param>
		/// <param name="centerIndex">The closest track path point index from the driver.</param>
		public MapTrackData(float width, float leftLimit, byte centerIndex)
		{
			// width and leftLimit are kept in the same units; leftLimit defaults to width per its
			// own summary.
			this.width = width;
			this.leftLimit = leftLimit;
			// A byte index limits the path center to indices 0 to 255.
			this.pathCenterIndex = centerIndex;
		}
	}
	
	/// <summary>
	/// Component representing the geometry of the road for each driver,
	/// in order to know its right & left limit.
	/// </summary>
	public struct MapPlaneData
	{
		/// <summary>
		/// Origin of the geometry local space.
		/// </summary>
		public float3 origin;

		/// <summary>
		/// Normal of the geometry local space.
		/// The surface's "up" vector.
		/// </summary>
		public float3 normal;

		/// <summary>
		/// Right vector of the geometry local space.
		/// </summary>
		public float3 right;

		/// <summary>
		/// The roadPlaneData used to a the Heat Map Signed Distance Function.
		/// </summary>
		/// <param name="origin">Origin of the geometry local space.</param>
		/// <param name="normal">Normal of the geometry local space.
		/// The surface's "up" vector.</param>
		/// <param name="right">Right vector of the geometry local space.</param>
		public MapPlaneData(float3 origin, float3 normal, float3 right)
		{
			// origin, normal and right form the local frame in which positions are measured
			// against the road limits.
			this.origin = origin;
			this.normal = normal;
			this.right = right;
		}
	}
}
