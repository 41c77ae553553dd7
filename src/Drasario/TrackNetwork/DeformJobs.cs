/*
 * Bends mesh vertices along a cubic Bezier curve inside Burst jobs, rewriting positions and, by
 * finite differences, normals and tangents. Each job maps a vertex through
 * DeformJobsParams.Transform and takes the resulting z as the curve parameter. It then zeroes z
 * and hands the cross-section point to one of three DeformJobsHelper methods, which scale, shift
 * and twist the point before placing it in a frame built from the curve at that parameter. Normals
 * and tangents come from deforming a second point ten units along the direction and normalizing
 * the difference. LaunchDeformJobsHelper builds and schedules the parallel jobs, whose handles
 * must complete before the output arrays are read.
 */
using Drasario.RoadGraph;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// Stateless math shared by every job. Each method takes a point whose z is already zero, plus
	/// a time, and returns the deformed point in curve space offset by Translation. Per-time values
	/// all follow A0 + ALength * time, and time is not clamped here, so values outside zero to one
	/// extrapolate linearly.
	/// </summary>
	internal static class DeformJobsHelper
	{
		/// <summary>
		/// Deforms a road-surface vertex in three steps: scale x by the width ratio at this time,
		/// rotate x and y about the center line by the twist angle, then place the result with the
		/// Bezier frame. For example, ratios 1 and 0.5 at time 0.5 give a factor of 1.25, so x = 2
		/// becomes 2.5 before the twist.
		/// </summary>
		internal static float3 DeformRoad(float3 position, float time, in DeformJobsParams deformerJobsParams)
		{
			var bezierMatrix = ComputeBezierMatrix(time, deformerJobsParams.Bezier, deformerJobsParams.Translation);

			// Scaling before the twist keeps the widening along the flat width of the section;
			// swapping the two would stretch the already tilted section sideways.
			position.x *= deformerJobsParams.Vertex0WidthRatio + deformerJobsParams.VertexWidthRatioLength * time;
			position = TwistRoadAndRoadSide(position, time, deformerJobsParams.Twist0, deformerJobsParams.TwistLength);

			return transform(bezierMatrix, position);
		}

		/// <summary>
		/// Deforms a road-side vertex that keeps its own shape. The vertex is shifted sideways by
		/// how far the edge has moved, translated (not rotated) by the twist, and placed with a
		/// frame blended between Bezier and SmoothBezier.
		/// </summary>
		internal static float3 DeformRoadSide(float3 position, float time, in DeformJobsParams deformerJobsParams)
		{
			// The blend weight reads the original x, before the shift below, so it depends on
			// where the vertex sits in the undeformed model.
			var smoothBezierMatrix = ComputeSmoothBezierMatrix(
				position.x,
				time,
				deformerJobsParams.ModelWidth0,
				deformerJobsParams.ModelWidthLength,
				deformerJobsParams.RoadWidth,
				deformerJobsParams.Translation,
				deformerJobsParams.SmoothBezier,
				deformerJobsParams.Bezier
			);

			var roadWidthTransition = deformerJobsParams.RoadWidthTransition0 + deformerJobsParams.RoadWidthTransitionLength * time;
			var roadSideOffset = deformerJobsParams.RoadSideWidth * (deformerJobsParams.RoadSideRatio0 + deformerJobsParams.RoadSideRatioLength * time);
			var roadWidthTransitionAndRoadSideOffset = roadWidthTransition + roadSideOffset;
			// The twist below moves every vertex by the displacement that rotating a point at this
			// distance from the center line would have, which keeps the side attached to that
			// point.
			var twistDistance = roadWidthTransitionAndRoadSideOffset;
			// Moves the vertex by the gap between the current edge position (transition plus
			// scaled side width) and the rest edge (RoadWidth plus RoadSideWidth). With RoadWidth
			// 4, RoadSideWidth 1, a transition of 5 and a side ratio of 1, the shift is 5 + 1 - 5
			// = 1.
			position.x += roadWidthTransitionAndRoadSideOffset - (deformerJobsParams.RoadWidth + deformerJobsParams.RoadSideWidth);
			position = Twist(position, time, twistDistance, deformerJobsParams.Twist0, deformerJobsParams.TwistLength);

			return transform(smoothBezierMatrix, position);
		}

		/// <summary>
		/// Deforms a road-side vertex that stretches with the side width. x is made relative to
		/// RoadWidth, scaled by the side ratio and re-based on the transition, then rotated like
		/// the road surface. A vertex at x = 6 with RoadWidth 4, ratio 0.5 and transition 4.5 ends
		/// at (6 - 4) * 0.5 + 4.5 = 5.5.
		/// </summary>
		internal static float3 DeformScaleRoadSide(float3 position, float time, in DeformJobsParams deformerJobsParams)
		{
			var smoothBezierMatrix = ComputeSmoothBezierMatrix(
				position.x,
				time,
				deformerJobsParams.ModelWidth0,
				deformerJobsParams.ModelWidthLength,
				deformerJobsParams.RoadWidth,
				deformerJobsParams.Translation,
				deformerJobsParams.SmoothBezier,
				deformerJobsParams.Bezier
			);

			// Subtracting before scaling makes the scale pivot on the road edge, so the inner edge
			// of the side lands exactly on the transition value.
			position.x -= deformerJobsParams.RoadWidth;
			position.x *= deformerJobsParams.RoadSideRatio0 + deformerJobsParams.RoadSideRatioLength * time;
			position.x += deformerJobsParams.RoadWidthTransition0 + deformerJobsParams.RoadWidthTransitionLength * time;
			position = TwistRoadAndRoadSide(position, time, deformerJobsParams.Twist0, deformerJobsParams.TwistLength);

			return transform(smoothBezierMatrix, position);
		}

		/// <summary>
		/// Converts the Matrix4x4 that CubicBezier.GetTransform fills for this time to float4x4. It
		/// then adds Translation to the fourth column, which is the part transform applies as an
		/// offset.
		/// </summary>
		private static float4x4 ComputeBezierMatrix(float time, CubicBezier bezier, float3 translation)
		{
			var bezierTransform = default(Matrix4x4);
			bezier.GetTransform(ref bezierTransform, time);
			var bezierMatrix = (float4x4)bezierTransform;
			bezierMatrix.c3.xyz += translation;

			return bezierMatrix;
		}

		/// <summary>
		/// Builds a frame whose origin and forward axis are interpolated between Bezier and
		/// SmoothBezier at the same time. The weight t is |x - roadWidth| / modelWidth clamped to
		/// zero..one: a vertex at x = roadWidth follows Bezier exactly, and one modelWidth or more
		/// away it follows SmoothBezier. With roadWidth 4 and modelWidth 2, x = 5 gives t = 0.5,
		/// halfway between.
		/// </summary>
		private static float4x4 ComputeSmoothBezierMatrix(
			float x,
			float time,
			float modelWidth0,
			float modelWidthLength,
			float roadWidth,
			float3 translation,
			CubicBezier smoothBezier,
			CubicBezier bezier
		)
		{
			var modelWidth = modelWidth0 + modelWidthLength * time;
			var t = (x - roadWidth) / modelWidth;
			// abs makes the weight symmetric, so vertices on either side of roadWidth blend the
			// same way.
			t = abs(t);
			t = clamp(t, 0f, 1f);

			var tangentSmoothBezier = (float3)smoothBezier.GetTangent(time);
			var tangentBezier = (float3)bezier.GetTangent(time);
			var tangent = tangentBezier + (tangentSmoothBezier - tangentBezier) * t;

			var positionSmoothBezier = (float3)smoothBezier.GetPosition(time);
			var positionBezier = (float3)bezier.GetPosition(time);
			var position = positionBezier + (positionSmoothBezier - positionBezier) * t;

			var smoothBezierMatrix = default(float4x4);
			// Translation is added only to the origin, not to the tangent, so it shifts the frame
			// without turning it.
			SetLookAt(ref smoothBezierMatrix, tangent, position + translation);

			return smoothBezierMatrix;
		}

		/// <summary>
		/// Fills m with columns xAxis, yAxis, zAxis and position; the float4x4 constructor takes
		/// values row by row, so each axis runs down a column. xAxis is world up crossed with the
		/// forward axis, and yAxis completes the frame. The forward axis must not be vertical,
		/// since that cross product would then be zero. transform uses only the top three rows, so
		/// the all-zero bottom row has no effect.
		/// </summary>
		private static void SetLookAt(ref float4x4 m, float3 zAxis, float3 position)
		{
			var xAxis = normalize(cross(Vector3.up, zAxis));
			var yAxis = cross(zAxis, xAxis);
			m = new(
				xAxis.x, yAxis.x, zAxis.x, position.x,
				xAxis.y, yAxis.y, zAxis.y, position.y,
				xAxis.z, yAxis.z, zAxis.z, position.z,
				0f, 0f, 0f, 0f
			);
		}

		/// <summary>
		/// Adds to every vertex the same offset that rotating the point (twistDistance, 0) by the
		/// twist angle would produce. The shape therefore moves along an arc but keeps its
		/// orientation. At an angle of pi/2 and a distance of 5, x drops by 5 and y rises by 5.
		/// </summary>
		private static float3 Twist(float3 position, float time, float twistDistance, float twist0, float twistLength)
		{
			var twistAngle = twist0 + twistLength * time;
			position.x -= (1 - cos(twistAngle)) * twistDistance;
			position.y += sin(twistAngle) * twistDistance;

			return position;
		}

		/// <summary>
		/// Rotates x and y about the origin by the twist angle, counterclockwise for positive
		/// angles, and leaves z untouched. At pi/2 the point (2, 0) becomes (0, 2).
		/// </summary>
		private static float3 TwistRoadAndRoadSide(float3 position, float time, float twist0, float twistLength)
		{
			var twistAngle = twist0 + twistLength * time;
			var sinTwistAngle = sin(twistAngle);
			var cosTwistAngle = cos(twistAngle);

			var x = position.x * cosTwistAngle - position.y * sinTwistAngle;
			var y = position.x * sinTwistAngle + position.y * cosTwistAngle;
			position.x = x;
			position.y = y;

			return position;
		}
	}

	/// <summary>
	/// Inputs shared by all deformers, copied by value into each job. Each pair named X0 and
	/// XLength is read as X0 + XLength * time. Transform maps mesh vertices into the space where z
	/// is the curve parameter, and Translation is added to the origin of every curve frame.
	/// </summary>
	public struct DeformJobsParams
	{
		public float Twist0;
		public float TwistLength;
		public float RoadWidthTransition0;
		public float RoadWidthTransitionLength;
		public float RoadSideWidth;
		public float RoadSideRatio0;
		public float RoadSideRatioLength;
		public float RoadWidth;
		public float ModelWidth0;
		public float ModelWidthLength;
		public float Vertex0WidthRatio;
		public float VertexWidthRatioLength;
		public float3 Translation;
		public float4x4 Transform;
		public CubicBezier SmoothBezier;
		public CubicBezier Bezier;

		public DeformJobsParams(float twist0, float twistLength, float roadWidthTransition0, float roadWidthTransitionLength, float roadSideWidth, float roadSideRatio0, float roadSideRatioLength, float roadWidth, float modelWidth0, float modelWidthLength, float vertex0WidthRatio, float vertexWidthRatioLength, float3 translation, float4x4 transform, CubicBezier smoothBezier, CubicBezier bezier)
		{
			Twist0 = twist0;
			TwistLength = twistLength;
			RoadWidthTransition0 = roadWidthTransition0;
			RoadWidthTransitionLength = roadWidthTransitionLength;
			RoadSideWidth = roadSideWidth;
			RoadSideRatio0 = roadSideRatio0;
			RoadSideRatioLength = roadSideRatioLength;
			RoadWidth = roadWidth;
			ModelWidth0 = modelWidth0;
			ModelWidthLength = modelWidthLength;
			Vertex0WidthRatio = vertex0WidthRatio;
			VertexWidthRatioLength = vertexWidthRatioLength;
			Translation = translation;
			Transform = transform;
			SmoothBezier = smoothBezier;
			Bezier = bezier;
		}
	}

	/// <summary>
	/// Road-surface job that runs every vertex serially in one Execute, writing positions and
	/// normals. Its inputs lack [ReadOnly], so the job safety system treats them as written. Every
	/// output array must be at least as long as InPositions.
	/// </summary>
	[BurstCompile]
	internal struct DeformRoadNormalsJob : IJob
	{
		public DeformJobsParams DeformerJobsParams;
		public NativeArray<Vector3> InPositions;
		public NativeArray<Vector3> OutPositions;
		public NativeArray<Vector3> InNormals;
		public NativeArray<Vector3> OutNormals;

		public DeformRoadNormalsJob(DeformJobsParams deformerJobsParams, NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals)
		{
			DeformerJobsParams = deformerJobsParams;
			InPositions = inPositions;
			OutPositions = outPositions;
			InNormals = inNormals;
			OutNormals = outNormals;
		}

		[BurstCompile]
		public void Execute()
		{
			var length = InPositions.Length;

			for (var i = 0; i < length; i++)
			{
				var position = (float3)InPositions[i];

				float3 deformedPosition;
				// The mesh transform decides which coordinate is the curve parameter: its z output
				// becomes time, and its x and y remain the cross-section point.
				var trs = transform(DeformerJobsParams.Transform, position);
				var time = trs.z;
				// z must be cleared before deforming, because the deformers treat the point as
				// lying in the cross-section plane; otherwise the curve frame would push it along
				// the forward axis.
				trs.z = 0;
				deformedPosition = DeformJobsHelper.DeformRoad(trs, time, in DeformerJobsParams);
				OutPositions[i] = deformedPosition;

				var normal = (float3)InNormals[i];
				// The normal comes from deforming a point ten units along it and taking the
				// direction from the deformed vertex. The offset point gets its own time, so the
				// curve's bending over that span is included.
				var trsOffset = transform(DeformerJobsParams.Transform, position + normal * 10);
				time = trsOffset.z;
				trsOffset.z = 0;
				var deformedTangent = normalize(DeformJobsHelper.DeformRoad(trsOffset, time, deformerJobsParams: in DeformerJobsParams) - deformedPosition);

				OutNormals[i] = deformedTangent;
			}
		}
	}

	/// <summary>
	/// Parallel road-side job using DeformRoadSide. Each Execute(i) reads and writes only index i,
	/// and the [ReadOnly] inputs let the scheduler share them across workers.
	/// </summary>
	[BurstCompile]
	internal struct DeformRoadSideNormalsJob : IJobParallelFor
	{
		public DeformJobsParams DeformerJobsParams;
		[ReadOnly] public NativeArray<Vector3> InPositions;
		public NativeArray<Vector3> OutPositions;
		[ReadOnly] public NativeArray<Vector3> InNormals;
		public NativeArray<Vector3> OutNormals;

		public DeformRoadSideNormalsJob(DeformJobsParams deformerJobsParams, NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals)
		{
			DeformerJobsParams = deformerJobsParams;
			InPositions = inPositions;
			OutPositions = outPositions;
			InNormals = inNormals;
			OutNormals = outNormals;
		}

		[BurstCompile]
		public void Execute(int i)
		{
			var position = (float3)InPositions[i];

			float3 deformedPosition;
			var trs = transform(DeformerJobsParams.Transform, position);
			var time = trs.z;
			trs.z = 0;
			deformedPosition = DeformJobsHelper.DeformRoadSide(trs, time, in DeformerJobsParams);
			OutPositions[i] = deformedPosition;

			var normal = (float3)InNormals[i];
			var trsOffset = transform(DeformerJobsParams.Transform, position + normal * 10);
			time = trsOffset.z;
			trsOffset.z = 0;
			// Same finite-difference normal as the road job, but run through DeformRoadSide so it
			// follows the side's shift and arc-shaped twist.
			var deformedNormal = normalize(DeformJobsHelper.DeformRoadSide(trsOffset, time, deformerJobsParams: in DeformerJobsParams) - deformedPosition);

			OutNormals[i] = deformedNormal;
		}
	}

	/// <summary>
	/// Extends the road-side normals job with tangents; all seven arrays are indexed by the same i,
	/// so they must have matching lengths.
	/// </summary>
	[BurstCompile]
	internal struct DeformRoadSideTangentsJob : IJobParallelFor
	{
		public DeformJobsParams DeformerJobsParams;
		[ReadOnly] public NativeArray<Vector3> InPositions;
		public NativeArray<Vector3> OutPositions;
		[ReadOnly] public NativeArray<Vector3> InNormals;
		public NativeArray<Vector3> OutNormals;
		[ReadOnly] public NativeArray<Vector4> InTangents;
		public NativeArray<Vector4> OutTangents;

		public DeformRoadSideTangentsJob(DeformJobsParams deformerJobsParams, NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents)
		{
			DeformerJobsParams = deformerJobsParams;
			InPositions = inPositions;
			OutPositions = outPositions;
			InNormals = inNormals;
			OutNormals = outNormals;
			InTangents = inTangents;
			OutTangents = outTangents;
		}

		[BurstCompile]
		public void Execute(int i)
		{
			var position = (float3)InPositions[i];

			float3 deformedPosition;
			var trs = transform(DeformerJobsParams.Transform, position);
			var time = trs.z;
			trs.z = 0;
			deformedPosition = DeformJobsHelper.DeformRoadSide(trs, time, in DeformerJobsParams);
			OutPositions[i] = deformedPosition;

			var normal = (float3)InNormals[i];
			var trsOffset = transform(DeformerJobsParams.Transform, position + normal * 10);
			time = trsOffset.z;
			trsOffset.z = 0;
			var deformedNormal = normalize(DeformJobsHelper.DeformRoadSide(trsOffset, time, deformerJobsParams: in DeformerJobsParams) - deformedPosition);

			OutNormals[i] = deformedNormal;

			var tangent = (float4)InTangents[i];
			// Only xyz is a direction to deform; w is the tangent's handedness sign and is carried
			// over unchanged.
			var tangentPosition = new float3(tangent.x, tangent.y, tangent.z);
			var trsTangent = transform(DeformerJobsParams.Transform, position + tangentPosition * 10);
			time = trsTangent.z;
			trsTangent.z = 0;
			var deformedTangent = normalize(DeformJobsHelper.DeformRoadSide(trsTangent, time, deformerJobsParams: in DeformerJobsParams) - deformedPosition);
			tangent = new float4(deformedTangent.x, deformedTangent.y, deformedTangent.z, tangent.w);

			OutTangents[i] = tangent;
		}
	}

	/// <summary>
	/// Same as the road-side normals job but using DeformScaleRoadSide, so the side stretches with
	/// its width ratio and rotates with the twist.
	/// </summary>
	[BurstCompile]
	internal struct DeformScaleRoadSideNormalsJob : IJobParallelFor
	{
		public DeformJobsParams DeformerJobsParams;
		[ReadOnly] public NativeArray<Vector3> InPositions;
		public NativeArray<Vector3> OutPositions;
		[ReadOnly] public NativeArray<Vector3> InNormals;
		public NativeArray<Vector3> OutNormals;

		public DeformScaleRoadSideNormalsJob(DeformJobsParams deformerJobsParams, NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals)
		{
			DeformerJobsParams = deformerJobsParams;
			InPositions = inPositions;
			OutPositions = outPositions;
			InNormals = inNormals;
			OutNormals = outNormals;
		}

		[BurstCompile]
		public void Execute(int i)
		{
			var position = (float3)InPositions[i];

			float3 deformedPosition;
			var trs = transform(DeformerJobsParams.Transform, position);
			var time = trs.z;
			trs.z = 0;
			deformedPosition = DeformJobsHelper.DeformScaleRoadSide(trs, time, in DeformerJobsParams);
			OutPositions[i] = deformedPosition;

			var normal = (float3)InNormals[i];
			var trsOffset = transform(DeformerJobsParams.Transform, position + normal * 10);
			time = trsOffset.z;
			trsOffset.z = 0;
			var deformedNormal = normalize(DeformJobsHelper.DeformScaleRoadSide(trsOffset, time, deformerJobsParams: in DeformerJobsParams) - deformedPosition);

			OutNormals[i] = deformedNormal;
		}
	}

	/// <summary>
	/// Tangent variant of the scaling road-side job; the tangent direction is deformed ten units
	/// out like the normal, and the w sign passes through.
	/// </summary>
	[BurstCompile]
	internal struct DeformScaleRoadSideTangentsJob : IJobParallelFor
	{
		public DeformJobsParams DeformerJobsParams;
		[ReadOnly] public NativeArray<Vector3> InPositions;
		public NativeArray<Vector3> OutPositions;
		[ReadOnly] public NativeArray<Vector3> InNormals;
		public NativeArray<Vector3> OutNormals;
		[ReadOnly] public NativeArray<Vector4> InTangents;
		public NativeArray<Vector4> OutTangents;

		public DeformScaleRoadSideTangentsJob(DeformJobsParams deformerJobsParams, NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents)
		{
			DeformerJobsParams = deformerJobsParams;
			InPositions = inPositions;
			OutPositions = outPositions;
			InNormals = inNormals;
			OutNormals = outNormals;
			InTangents = inTangents;
			OutTangents = outTangents;
		}

		[BurstCompile]
		public void Execute(int i)
		{
			var position = (float3)InPositions[i];

			float3 deformedPosition;
			var trs = transform(DeformerJobsParams.Transform, position);
			var time = trs.z;
			trs.z = 0;
			deformedPosition = DeformJobsHelper.DeformScaleRoadSide(trs, time, in DeformerJobsParams);
			OutPositions[i] = deformedPosition;

			var normal = (float3)InNormals[i];
			var trsOffset = transform(DeformerJobsParams.Transform, position + normal * 10);
			time = trsOffset.z;
			trsOffset.z = 0;
			var deformedNormal = normalize(DeformJobsHelper.DeformScaleRoadSide(trsOffset, time, deformerJobsParams: in DeformerJobsParams) - deformedPosition);

			OutNormals[i] = deformedNormal;

			var tangent = (float4)InTangents[i];
			var tangentPosition = new float3(tangent.x, tangent.y, tangent.z);
			var trsTangent = transform(DeformerJobsParams.Transform, position + tangentPosition * 10);
			time = trsTangent.z;
			trsTangent.z = 0;
			var transformedTangent = normalize(DeformJobsHelper.DeformScaleRoadSide(trsTangent, time, deformerJobsParams: in DeformerJobsParams) - deformedPosition);
			tangent = new float4(transformedTangent.x, transformedTangent.y, transformedTangent.z, tangent.w);

			OutTangents[i] = tangent;
		}
	}

	/// <summary>
	/// Each method builds one parallel job from the given arrays and schedules it over
	/// inPositions.Length indices with no dependency. The caller owns the arrays and must complete
	/// the returned handle before reading outputs or disposing any of them.
	/// </summary>
	internal static class LaunchDeformJobsHelper
	{
		/// <summary>
		/// Every output array needs at least inPositions.Length elements, since Execute writes
		/// index i into each.
		/// </summary>
		public static JobHandle LaunchDeformRoadSideTangentsJob(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents, in DeformJobsParams deformerJobsParams)
		{
			var job = new DeformRoadSideTangentsJob
			{
				DeformerJobsParams = deformerJobsParams,
				InPositions = inPositions,
				OutPositions = outPositions,
				InNormals = inNormals,
				OutNormals = outNormals,
				InTangents = inTangents,
				OutTangents = outTangents,
			};

			// Workers take indices in batches of 128, trading scheduling overhead against load
			// balance across threads.
			const int innerLoopBatchCount = 128;
			return job.Schedule(inPositions.Length, innerLoopBatchCount);
		}

		public static JobHandle LaunchDeformScaleRoadSideTangentsJob(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents, in DeformJobsParams deformerJobsParams)
		{
			var job = new DeformScaleRoadSideTangentsJob
			{
				DeformerJobsParams = deformerJobsParams,
				InPositions = inPositions,
				OutPositions = outPositions,
				InNormals = inNormals,
				OutNormals = outNormals,
				InTangents = inTangents,
				OutTangents = outTangents,
			};

			const int innerLoopBatchCount = 128;
			return job.Schedule(inPositions.Length, innerLoopBatchCount);
		}

		/// <summary>
		/// Normals-only road-side variant; no tangent arrays are read or written.
		/// </summary>
		public static JobHandle LaunchDeformRoadSideNormalsJob(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, in DeformJobsParams deformerJobsParams)
		{
			var job = new DeformRoadSideNormalsJob
			{
				DeformerJobsParams = deformerJobsParams,
				InPositions = inPositions,
				OutPositions = outPositions,
				InNormals = inNormals,
				OutNormals = outNormals,
			};

			const int innerLoopBatchCount = 128;
			return job.Schedule(inPositions.Length, innerLoopBatchCount);
		}

		/// <summary>
		/// Normals-only variant of the scaling road-side job, scheduled the same way as the others.
		/// </summary>
		public static JobHandle LaunchDeformScaleRoadSideNormalsJob(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions, NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, in DeformJobsParams deformerJobsParams)
		{
			var job = new DeformScaleRoadSideNormalsJob
			{
				DeformerJobsParams = deformerJobsParams,
				InPositions = inPositions,
				OutPositions = outPositions,
				InNormals = inNormals,
				OutNormals = outNormals,
			};

			const int innerLoopBatchCount = 128;
			return job.Schedule(inPositions.Length, innerLoopBatchCount);
		}
	}
}
