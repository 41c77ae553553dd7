/*
 * Describes a zone by its tag and its start and end gate ids. A blob struct holds arrays of
 * curvature values, route ids, normalized lengths, and the start and end links with ratios on
 * them.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS.Mathematics;
using Drasario.Serialization;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// The zone is bounded by gate ids only, so which gates are in it depends on how the gates are
	/// ordered.
	/// </summary>
	public struct RacingLineZone
	{
		public RacingLineZoneTag zoneTag;
		public RacingLineGateId zoneStartGateId;
		public RacingLineGateId zoneEndGateId;
	}

	public struct RacingLineZoneData
	{
		public BlobArray<float> curvatureRadiusArray;
		public BlobArray<float> signCoefArray;
		public BlobArray<float> curvatureAngleInRadianArray;
		public BlobArray<RacingLineRouteId> routeIdArray;
		public BlobArray<float> normalizedLengthArray;
		public BlobArray<RacingLineGateLinkId> startLinkArray;
		public BlobArray<float> ratioOnStartLinkArray;
		public BlobArray<RacingLineGateLinkId> endLinkArray;
		public BlobArray<float> ratioOnEndLinkArray;
	}
}
