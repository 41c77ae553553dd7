/*
 * Three small immutable value types, each holding a from/to pair describing one link between
 * racing line gates: the link's two end positions, the two gate ids it joins, and a pair of gate
 * link ids.
 */
using Drasario.Common;
using Drasario.DOTS;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// Positions of the source and destination gates of a single link.
	/// </summary>
	public readonly struct GateLinksPosition
	{
		public readonly float3 fromGatePosition;
		public readonly float3 toGatePosition;
		
		public GateLinksPosition(float3 fromGatePosition, float3 toGatePosition)
		{
			this.fromGatePosition = fromGatePosition;
			this.toGatePosition = toGatePosition;
		}
	}
	
	/// <summary>
	/// Identifiers of the two gates a link connects.
	/// </summary>
	public readonly struct GateLinkGatesIds
	{
		public readonly RacingLineGateId fromGateId;
		public readonly RacingLineGateId toGateId;
		
		public GateLinkGatesIds(RacingLineGateId fromGateId, RacingLineGateId toGateId)
		{
			this.fromGateId = fromGateId;
			this.toGateId = toGateId;
		}
	}
	
	/// <summary>
	/// A pair of gate link ids, ordered from one link to the next.
	/// </summary>
	public readonly struct RacingLineGateLinkIds
	{
		public readonly RacingLineGateLinkId fromGateLinkId;
		public readonly RacingLineGateLinkId toGateLinkId;
		
		public RacingLineGateLinkIds(RacingLineGateLinkId fromGateLinkId, RacingLineGateLinkId toGateLinkId)
		{
			this.fromGateLinkId = fromGateLinkId;
			this.toGateLinkId = toGateLinkId;
		}
	}
}
