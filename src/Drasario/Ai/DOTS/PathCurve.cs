/*
 * Plain data types for one stretch of an AI path, a curve. Raw input data (a tag mask plus start
 * and end positions, normals and curvature radii) is fixed when the curve is built. Baked data
 * (path registrations and velocities) can be replaced afterwards. PathCurve joins both with its id
 * and a link into a chain of braking points. The registration and velocity types carry INVALID
 * sentinels so a curve can exist before anything is baked, and PathBakedData.DEFAULT combines both
 * sentinels.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Pairs a range of curvature radii with a range of distance modifiers, each stored as a
    /// float2; no mapping between the two ranges is done here.
    /// </summary>
    public readonly struct CurvatureRadiusPathNodeDistanceModifiers
    {
        public readonly float2 curvatureRadiusRange;
        public readonly float2 distanceModifierRange;

        public CurvatureRadiusPathNodeDistanceModifiers(float2 curvatureRadiusRange, float2 distanceModifierRange)
        {
            this.curvatureRadiusRange = curvatureRadiusRange;
            this.distanceModifierRange = distanceModifierRange;
        }
    }

    public readonly struct PathCurvePositionsData
    {
        public readonly float3 curveStartPosition;
        public readonly float3 curveEndPosition;

        public PathCurvePositionsData(float3 curveStartPosition, float3 curveEndPosition)
        {
            this.curveStartPosition = curveStartPosition;
            this.curveEndPosition = curveEndPosition;
        }
    }

    public readonly struct PathCurveNormalsData
    {
        public readonly float3 curveStartNormal;
        public readonly float3 curveEndNormal;

        public PathCurveNormalsData(float3 curveStartNormal, float3 curveEndNormal)
        {
            this.curveStartNormal = curveStartNormal;
            this.curveEndNormal = curveEndNormal;
        }
    }

    public readonly struct PathCurveCurvatureRadiusData
    {
        public readonly float curveStartCurvatureRadius;
        public readonly float curveEndCurvatureRadius;

        public PathCurveCurvatureRadiusData(float curveStartCurvatureRadius, float curveEndCurvatureRadius)
        {
            this.curveStartCurvatureRadius = curveStartCurvatureRadius;
            this.curveEndCurvatureRadius = curveEndCurvatureRadius;
        }
    }

    public struct PathCurveRegistrationData
    {
        /// <summary>
        /// Both ends are set to PathRegistrationData.NULL, marking a curve whose start and end are
        /// not yet registered on a path.
        /// </summary>
        public static readonly PathCurveRegistrationData INVALID = new PathCurveRegistrationData(
            PathRegistrationData.NULL, PathRegistrationData.NULL);

        public PathRegistrationData curveStartPathRegistrationData;
        public PathRegistrationData curveEndPathRegistrationData;

        public PathCurveRegistrationData(PathRegistrationData curveStartPathRegistrationData,
            PathRegistrationData curveEndPathRegistrationData)
        {
            this.curveStartPathRegistrationData = curveStartPathRegistrationData;
            this.curveEndPathRegistrationData = curveEndPathRegistrationData;
        }
    }

    public struct PathCurveVelocityData : IEquatable<PathCurveVelocityData>
    {
        /// <summary>
        /// float.MaxValue at both ends marks velocities not yet computed; because it compares equal
        /// to itself, a value can be tested against INVALID with ==.
        /// </summary>
        public static readonly PathCurveVelocityData INVALID = new PathCurveVelocityData(float.MaxValue,
            float.MaxValue);

        public float curveStartVelocity;
        public float curveEndVelocity;

        public PathCurveVelocityData(float curveStartVelocity, float curveEndVelocity)
        {
            this.curveStartVelocity = curveStartVelocity;
            this.curveEndVelocity = curveEndVelocity;
        }

        /// <summary>
        /// Both Equals overloads defer to operator ==, so equality is an exact float comparison of
        /// both velocities with no tolerance.
        /// </summary>
        public bool Equals(PathCurveVelocityData other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            // Any other type, including null, is never equal.
            if (obj is PathCurveVelocityData other)
                return this == other;
            return false;
        }

        public override int GetHashCode()
        {
            // Mixes a fixed seed with the start hash first and the end hash second, using
            // unchecked multiplication, so swapping start and end velocities usually yields a
            // different hash.
            return ((unchecked(1416196545 * -1521134295) + curveStartVelocity.GetHashCode()) * -1521134295) +
                   curveEndVelocity.GetHashCode();
        }

        public static bool operator ==(PathCurveVelocityData x, PathCurveVelocityData y)
        {
            return x.curveStartVelocity == y.curveStartVelocity && x.curveEndVelocity == y.curveEndVelocity;
        }

        public static bool operator !=(PathCurveVelocityData x, PathCurveVelocityData y)
        {
            // Gives the same result as negating ==: true as soon as either velocity differs.
            return x.curveStartVelocity != y.curveStartVelocity || !(x.curveEndVelocity == y.curveEndVelocity);
        }
    }

    public readonly struct PathCurveRawData
    {
        /// <summary>
        /// Integer bit mask of tags, taken from the tagsData argument.
        /// </summary>
        public readonly int tagDataMask;
        public readonly PathCurvePositionsData pathCurvePositionsData;
        public readonly PathCurveNormalsData pathCurveNormalsData;
        public readonly PathCurveCurvatureRadiusData pathCurveCurvatureRadiusData;

        public PathCurveRawData(int tagsData, PathCurvePositionsData pathCurvePositionsData,
            PathCurveNormalsData pathCurveNormalsData, PathCurveCurvatureRadiusData pathCurveCurvatureRadiusData)
        {
            tagDataMask = tagsData;
            this.pathCurvePositionsData = pathCurvePositionsData;
            this.pathCurveNormalsData = pathCurveNormalsData;
            this.pathCurveCurvatureRadiusData = pathCurveCurvatureRadiusData;
        }
    }

    public struct PathBakedData
    {
        public static readonly PathBakedData DEFAULT = new PathBakedData(PathCurveRegistrationData.INVALID,
            PathCurveVelocityData.INVALID);

        public PathCurveRegistrationData pathCurveRegistrationData;
        public PathCurveVelocityData pathCurveVelocityData;

        /// <summary>
        /// Takes registrations only; velocities start as INVALID until they are computed.
        /// </summary>
        public PathBakedData(PathCurveRegistrationData pathCurveRegistrationData) : this(pathCurveRegistrationData,
            PathCurveVelocityData.INVALID)
        {
        }

        public PathBakedData(PathCurveRegistrationData pathCurveRegistrationData,
            PathCurveVelocityData pathCurveVelocityData)
        {
            this.pathCurveRegistrationData = pathCurveRegistrationData;
            this.pathCurveVelocityData = pathCurveVelocityData;
        }
    }

    public struct PathCurve
    {
        /// <summary>
        /// Readonly, so raw data is fixed once the curve is built, while the baked data, id and
        /// braking-point link stay writable.
        /// </summary>
        public readonly PathCurveRawData curveRawData;
        public PathBakedData curveBakedData;
        public PathCurveId curveId;
        /// first identifier of a chain of braking points
        public PathDataPointId firstBrakingPointId;
        /// <summary>
        /// Number of braking points in the chain that starts at firstBrakingPointId; zero goes
        /// together with NO_ID.
        /// </summary>
        public byte brakingPointsCount;

        public PathCurve(PathCurveRawData curveRawData, PathBakedData curveBakedData, PathCurveId curveId)
        {
            this.curveRawData = curveRawData;
            this.curveBakedData = curveBakedData;
            this.curveId = curveId;
            // No braking chain yet: NO_ID with a count of zero.
            firstBrakingPointId = PathDataPointId.NO_ID;
            brakingPointsCount = 0;
        }

        public PathCurve(PathCurveRawData curveRawData, PathBakedData curveBakedData, PathCurveId curveId,
            PathDataPointId firstBrakingPointId, byte brakingPointsCount)
        {
            this.curveRawData = curveRawData;
            this.curveBakedData = curveBakedData;
            this.curveId = curveId;
            this.firstBrakingPointId = firstBrakingPointId;
            this.brakingPointsCount = brakingPointsCount;
        }
    }
}
