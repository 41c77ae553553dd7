/*
 * Declares the ECS components that hold per-entity racing line state: laps, lap count, lateral
 * deviation, normalized distances, wrong-way status and registration. It also declares the blob
 * structs that hold baked racing line data: link distances and directions, route lengths,
 * curvature, and gate positions, normals and links. A registration parameter blob is reached
 * through its container component.
 */
using System;
using UnityEngine;
using Unity.Mathematics;
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;

namespace Drasario.RacingLine.DOTS
{
	public enum RacingLineEventType
	{
		/// <summary>
		/// StartWrongWay is 0, so a default-initialized value reads as StartWrongWay.
		/// </summary>
		StartWrongWay = 0,
		StopWrongWay,
		LeaveMainWay,
		RecoverMainWay,
		BlockCrossed,
		LeaveWidthLimit,
		RecoverWidthLimit,
		CheckpointCrossed,
	}

	public struct RacingLineLap : IComponentData
	{
		public short RaceLapIndex;
		public short CurrentLapIndex;
	}

	public struct RacingLineLapCount : IComponentData
	{
		public short value;
	}

	public struct RacingLineLateralDeviation : IComponentData
	{
		public float Value;
	}

	public struct RacingLineNormalizedTraveledDistance : IComponentData
	{
		public float normalizedDistance;
		public float offset;
		public float rankingNormalizedDistance;
	}

	public struct RacingLineWrongWayStatus : IComponentData
	{
		public bool isOnWrongWay;
		/// <summary>
		/// Keeping the previous flag beside the current one lets a change be seen between two
		/// updates.
		/// </summary>
		public bool wasPreviouslyOnWrongWay;
	}

	[ObsoleteAttribute("This value is not updated anymore.")]
	public struct RacingLineTraveledDistance : IComponentData
	{
		public float value;
	}

	/// <summary>
	/// The four values are copied one for one by RegistrationSettings.BuildBlob.
	/// </summary>
	public struct RacingLineRegistrationParametersBlob
	{
		public bool ShouldRegisterAboveRacingLine;
		public float BottomOffset;
		public float LateralBoundsFactor;
		public float MaxRegistrationHeight;
	}

	public struct RacingLineRegistrationParametersBlobContainer : IComponentData
	{
		public BlobAssetReference<RacingLineRegistrationParametersBlob> blobReference;
	}

	public struct RacingLineRegistration : IComponentData
	{
		public RacingLineRegistrationData value;
	}

	/// <summary>
	/// Structs holding BlobArray fields are only valid inside blob asset memory, so they must be
	/// read by ref from a blob root and never copied out by value.
	/// </summary>
	public struct RacingLineLinksDistances
	{
		public BlobArray<float> linksDistances;
	}

	public struct RacingLineRoutesLengths
	{
		public BlobArray<float> routesLengths;
	}

	public struct RacingLineLinksDirections
	{
		public BlobArray<float3> linksDirections;
	}

	public struct RacingLineLinksCurvatureData
	{
		public BlobArray<float> curvatureRadiusArray;
		public BlobArray<float> signCoefArray;
		public BlobArray<float> curvatureAngleArray;
		public BlobArray<float3> tangentsArray;
	}

	public struct RacingLineGatesWaypoints
	{
		public BlobArray<RacingLineGateWaypoints> gatesWaypoints;
	}

	public struct RacingLineGatesNormals
	{
		public BlobArray<float3> gatesNormals;
	}

	public struct RacingLineGatesNormalizedDistances
	{
		public BlobArray<float> gatesNormalizedDistance;
	}

	public struct RacingLineGates
	{
		public BlobArray<float3> gatesPositions;
		public BlobArray<float3> gatesRightDirection;
		public BlobArray<float3> gatesUpDirection;
	}

	public struct RacingLineGateLink
	{
		public RacingLineGateId currentGate;
		public RacingLineGateId nextGate;
	}

	public struct RacingLineGatesLinks
	{
		public BlobArray<RacingLineGateLink> links;
	}
}
