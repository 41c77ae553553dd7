/*
 * Extension methods on Unity's Vector3 for network serialization and for vector math. Vectors are
 * serialized as plain 12-byte floats, as short-encoded components, or as unit directions packed
 * into two quantized spherical angles, optionally followed by a separately packed magnitude. Each
 * Serialize method has a Deserialize partner that must be given the same packing sizes, because it
 * reads the same fields in the same order. The math side adds component-wise helpers, clamping,
 * projection and signed angles around an axis, all built on the local DotProduct and CrossProduct.
 */
using UnityEngine;
using Drasario.Serialization;
using System;
using Drasario.Common.RealTimeNetwork;

namespace Drasario.Common
{
    /// <summary>
    /// Extensions for <see cref="Vector3"/>.
    /// </summary>
    public static class Vector3Extensions
    {
        /// <summary>
        /// Determines if a vector is valid by checking coordinates are not NaN.
        /// </summary>
        public static bool IsValid(this Vector3 vector)
        {
            // Only NaN is rejected; infinite coordinates still count as valid.
            return
                (!float.IsNaN(vector.x)) &&
                (!float.IsNaN(vector.y)) &&
                (!float.IsNaN(vector.z));
        }

        /// <summary>
        /// Three 4-byte floats, 12 bytes in all, is the size of the plain form; SerializeSplit and
        /// DeserializeSplit compare the packed sizes against it.
        /// </summary>
        public static readonly int VECTOR3_STANDARD_BYTE_SIZE = 3 * sizeof(float);

        public static void Serialize(this Vector3 vector, SerializationWriter writer)
        {
            writer.Write(vector.x);
            writer.Write(vector.y);
            writer.Write(vector.z);
        }

        /// <summary>
        /// The ref receiver lets the extension fill the caller's vector in place instead of a copy.
        /// </summary>
        public static void Deserialize(this ref Vector3 vector, SerializationReader reader)
        {
            vector.x = reader.ReadSingle();
            vector.y = reader.ReadSingle();
            vector.z = reader.ReadSingle();
        }
        
        /// <summary>
        /// Writes zeros with the same field widths SerializeOptimizedUnit uses for each packing
        /// size, so readers stay aligned. When DeserializeOptimizedUnit decodes these zero fields,
        /// it gets azimuth -Pi and polar 0, which is (0,1,0); only DeserializeSplit turns that back
        /// into zero, through its magnitude check. An unlisted packing size writes nothing.
        /// </summary>
        public static void SerializeOptimizedVectorZero(SerializationWriter writer, UnitVector3PackingSize packingSize)
        {
            switch (packingSize)
            {
                case UnitVector3PackingSize.Bytes2:
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    break;
                case UnitVector3PackingSize.Bytes3:
                    writer.Write((ushort)0);
                    writer.Write((byte)0);
                    break;
                case UnitVector3PackingSize.Bytes4:
                    writer.Write((ushort)0);
                    writer.Write((ushort)0);
                    break;
                case UnitVector3PackingSize.Bytes6:
                    writer.Write((uint)0);
                    writer.Write((ushort)0);
                    break;
                case UnitVector3PackingSize.Bytes8:
                    writer.Write((uint)0);
                    writer.Write((uint)0);
                    break;
                case UnitVector3PackingSize.Bytes12:
                    Vector3Extensions.Serialize(Vector3.zero, writer);
                    break;
                default:
                    break;
            }
        }

        public static void SerializeOptimizedUnit(this Vector3 unitVector, SerializationWriter writer, UnitVector3PackingSize packingSize)
        {
            float magnitude = unitVector.ComputeSqrMagnitude();

            // A squared length at or below 1e-12, which is a length of at most 1e-6, is written as
            // the zero vector.
            if (magnitude <= 1e-12f)
            {
                SerializeOptimizedVectorZero(writer, packingSize);

                return;
            }

            // The vector is renormalized only when its squared length differs from 1 by more than
            // Constants.Epsilon, so callers may pass vectors that are not exactly unit length.
            if (Mathf.Abs(magnitude - 1.0f) > Constants.Epsilon)
            {
                unitVector = unitVector.ComputeNormalized();
            }

            // Bytes12 keeps full float precision and skips the angle encoding.
            if (packingSize == UnitVector3PackingSize.Bytes12)
            {
                Serialize(unitVector, writer);

                return;
            }

            // packingStepsOnPI sets the number of steps for the azimuth and packingStepsOn2PI for
            // the polar angle. Each equals the largest value of the field the later switch writes
            // for that angle, minus one for the polar angle.
            uint packingStepsOnPI = 0, packingStepsOn2PI = 0;

            switch (packingSize)
            {
                case UnitVector3PackingSize.Bytes2:
                    packingStepsOnPI = byte.MaxValue;
                    packingStepsOn2PI = byte.MaxValue - 1;

                    break;
                case UnitVector3PackingSize.Bytes3:
                    packingStepsOnPI = ushort.MaxValue;
                    packingStepsOn2PI = byte.MaxValue - 1;

                    break;
                case UnitVector3PackingSize.Bytes4:
                    packingStepsOnPI = ushort.MaxValue;
                    packingStepsOn2PI = ushort.MaxValue - 1;

                    break;
                case UnitVector3PackingSize.Bytes6:
                    packingStepsOnPI = uint.MaxValue;
                    packingStepsOn2PI = ushort.MaxValue - 1;

                    break;
                case UnitVector3PackingSize.Bytes8:
                    packingStepsOnPI = uint.MaxValue;
                    packingStepsOn2PI = uint.MaxValue - 1;

                    break;
                default:
                    break;
            }

            // The azimuth around the y axis comes from atan2(z, x) shifted by Pi into [0, 2Pi];
            // the polar angle is measured from +y and lies in [0, Pi] for a unit vector.
            float azimuthalAngle = Mathf.Atan2(unitVector.z, unitVector.x) + Constants.Pi;
            float polarAngle = Mathf.Acos(unitVector.y);

            // Scales the azimuth into [0, steps] and rounds half up by hand; the value is never
            // negative, so the uint cast acts as floor. For Bytes2 and the unit vector (1,0,0):
            // azimuth Pi gives 127.5, which rounds to 128.
            double valueToRoundfloatWithPacking = ((double)azimuthalAngle) * packingStepsOnPI / Constants._2Pi;
            uint azimuthalAngleExact = (valueToRoundfloatWithPacking - (uint)valueToRoundfloatWithPacking >= 0.5) ?
                (uint)valueToRoundfloatWithPacking + 1u : (uint)valueToRoundfloatWithPacking;
            // The top step stands for 2Pi, the same direction as 0, so the modulo wraps it back to
            // 0.
            azimuthalAngleExact %= packingStepsOnPI;

            // The polar angle is scaled over Pi and is not wrapped, because 0 and Pi are different
            // poles; for (1,0,0) with Bytes2, Pi/2 * 254 / Pi gives 127.
            valueToRoundfloatWithPacking = ((double)polarAngle) * packingStepsOn2PI / Constants.Pi;
            uint polarAngleExact = (valueToRoundfloatWithPacking - (uint)valueToRoundfloatWithPacking >= 0.5) ?
                (uint)valueToRoundfloatWithPacking + 1u : (uint)valueToRoundfloatWithPacking;

            // The azimuth is written first, then the polar angle, using 2, 3, 4, 6 or 8 bytes in
            // total.
            switch (packingSize)
            {
                case UnitVector3PackingSize.Bytes2:
                    writer.Write((byte)azimuthalAngleExact);
                    writer.Write((byte)polarAngleExact);

                    break;
                case UnitVector3PackingSize.Bytes3:
                    writer.Write((ushort)azimuthalAngleExact);
                    writer.Write((byte)polarAngleExact);

                    break;
                case UnitVector3PackingSize.Bytes4:
                    writer.Write((ushort)azimuthalAngleExact);
                    writer.Write((ushort)polarAngleExact);

                    break;
                case UnitVector3PackingSize.Bytes6:
                    writer.Write(azimuthalAngleExact);
                    writer.Write((ushort)polarAngleExact);

                    break;
                case UnitVector3PackingSize.Bytes8:
                    writer.Write(azimuthalAngleExact);
                    writer.Write(polarAngleExact);

                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Reverses SerializeOptimizedUnit; packingSize must match the one used for writing, or the
        /// fields are misread and every later read is shifted.
        /// </summary>
        public static void DeserializeOptimizedUnit(ref Vector3 unitVector, SerializationReader reader, UnitVector3PackingSize packingSize)
        {
            if (packingSize == UnitVector3PackingSize.Bytes12)
            {
                Deserialize(ref unitVector, reader);

                return;
            }

            uint encodedAzimuthalAngle = 0, encodedPolarAngle = 0;

            uint packingStepsOnPI = 0, packingStepsOn2PI = 0;

            switch (packingSize)
            {
                case UnitVector3PackingSize.Bytes2:
                    packingStepsOnPI = byte.MaxValue;
                    packingStepsOn2PI = (byte.MaxValue - 1);
                    encodedAzimuthalAngle = reader.ReadByte();
                    encodedPolarAngle = reader.ReadByte();

                    break;
                case UnitVector3PackingSize.Bytes3:
                    packingStepsOnPI = ushort.MaxValue;
                    packingStepsOn2PI = (byte.MaxValue - 1);
                    encodedAzimuthalAngle = reader.ReadUInt16();
                    encodedPolarAngle = reader.ReadByte();

                    break;
                case UnitVector3PackingSize.Bytes4:
                    packingStepsOnPI = ushort.MaxValue;
                    packingStepsOn2PI = (ushort.MaxValue - 1);
                    encodedAzimuthalAngle = reader.ReadUInt16();
                    encodedPolarAngle = reader.ReadUInt16();

                    break;
                case UnitVector3PackingSize.Bytes6:
                    packingStepsOnPI = uint.MaxValue;
                    packingStepsOn2PI = (ushort.MaxValue - 1);
                    encodedAzimuthalAngle = reader.ReadUInt32();
                    encodedPolarAngle = reader.ReadUInt16();

                    break;
                case UnitVector3PackingSize.Bytes8:
                    packingStepsOnPI = uint.MaxValue;
                    packingStepsOn2PI = (uint.MaxValue - 1);
                    encodedAzimuthalAngle = reader.ReadUInt32();
                    encodedPolarAngle = reader.ReadUInt32();

                    break;
                default:
                    break;
            }

            // Angles are rebuilt in float arithmetic. For the Bytes2 pair (128, 127): azimuth 128
            // * 2Pi / 255 - Pi = Pi/255, about 0.0123, and polar 127 * Pi / 254 = Pi/2. The result
            // is about (0.9999, 0, 0.0123), one quantization step away from (1,0,0).
            float azimuthalAngle = ((float)encodedAzimuthalAngle) * Constants._2Pi / packingStepsOnPI;
            azimuthalAngle -= Constants.Pi;
            float polarAngle = ((float)encodedPolarAngle) * Constants.Pi / packingStepsOn2PI;

            // Converts spherical to Cartesian with y as the polar axis, matching acos(y) and
            // atan2(z, x) in the encoder.
            unitVector.x = (Mathf.Sin(polarAngle) * Mathf.Cos(azimuthalAngle));
            unitVector.z = (Mathf.Sin(polarAngle) * Mathf.Sin(azimuthalAngle));
            unitVector.y = Mathf.Cos(polarAngle);
        }

        public static void SerializeSplit(this Vector3 vector, SerializationWriter writer,
            FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVectorPackingSize)
        {
            // Casts both enum values to int and adds them; the split form is used only when that
            // sum is below 12, otherwise plain floats are written. DeserializeSplit runs the same
            // test, so both sides must get the same sizes.
            if ((int)floatPackingSize + (int)unitVectorPackingSize < VECTOR3_STANDARD_BYTE_SIZE)
            {
                Vector3 direction;
                float magnitude;

                vector.SplitDirectionAndMagnitude(out direction, out magnitude);

                // Direction comes before magnitude, the order DeserializeSplit reads them in.
                direction.SerializeOptimizedUnit(writer, unitVectorPackingSize);
                magnitude.SerializeOptimized(writer, floatPackingSize);
            }
            else
            {
                vector.Serialize(writer);
            }
        }

        public static void DeserializeSplit(ref Vector3 vector, SerializationReader reader,
            FloatPackingSize floatPackingSize, UnitVector3PackingSize unitVectorPackingSize)
        {
            if ((int)floatPackingSize + (int)unitVectorPackingSize < VECTOR3_STANDARD_BYTE_SIZE)
            {
                Vector3 direction = Vector3.zero;
                float magnitude = 0;

                DeserializeOptimizedUnit(ref direction, reader, unitVectorPackingSize);
                FloatExtensions.DeserializeOptimized(ref magnitude, reader, floatPackingSize);

                // A magnitude at or below 1e-6 yields exactly zero, which also drops the (0,1,0)
                // direction that a zero direction decodes to.
                vector = magnitude > MIN_MAGNITUDE_TO_NORMALIZE ? magnitude * direction : Vector3.zero;
            }
            else
            {
                Deserialize(ref vector, reader);
            }
        }

        public static void SplitDirectionAndMagnitude(this Vector3 vector, out Vector3 direction, out float magnitude)
        {
            magnitude = vector.ComputeMagnitude();
            // Example: (0,3,4) gives magnitude 5 and direction (0, 0.6, 0.8). For lengths at or
            // below 1e-6 the direction is zero while magnitude keeps its small value.
            direction = magnitude > MIN_MAGNITUDE_TO_NORMALIZE ? vector / magnitude : Vector3.zero;
        }

        /// <summary>
        /// Each coordinate goes through EncodeToShort, 6 bytes in all, and DeserializeOptimized
        /// reads them back in the same x, y, z order.
        /// </summary>
        public static void SerializeOptimized(this Vector3 vector, SerializationWriter writer)
        {
            writer.Write(vector.x.EncodeToShort());
            writer.Write(vector.y.EncodeToShort());
            writer.Write(vector.z.EncodeToShort());
        }

        public static void DeserializeOptimized(ref Vector3 vector, SerializationReader reader)
        {
            vector.x = reader.ReadInt16().DecodeToSingle();
            vector.y = reader.ReadInt16().DecodeToSingle();
            vector.z = reader.ReadInt16().DecodeToSingle();
        }

        /// <summary>
        /// Lateral maps to x, Vertical to y and Longitudinal to z; any other value gives the zero
        /// vector.
        /// </summary>
        public static Vector3 GetDirection(Axis axis)
        {
            switch (axis)
            {
                case Axis.Lateral:
                    return Vector3.right;
                case Axis.Vertical:
                    return Vector3.up;
                case Axis.Longitudinal:
                    return Vector3.forward;
                default:
                    return Vector3.zero;
            }
        }

        #region [Vector3 Operators]
        /// <summary>
        /// Determines whether two vectors are equals or not, by checking the coordinates difference
        /// against the input epsilon.
        /// </summary>
        public static bool IsEqualTo(this Vector3 vectorA, Vector3 vectorB, float epsilon)
        {
            // This is a per-coordinate, inclusive test, not a distance: with epsilon 0.1, (0,0,0)
            // and (0.1,0.1,0.1) count as equal although they are about 0.173 apart.
            return
                (Mathf.Abs(vectorA.x - vectorB.x) <= epsilon) &&
                (Mathf.Abs(vectorA.y - vectorB.y) <= epsilon) &&
                (Mathf.Abs(vectorA.z - vectorB.z) <= epsilon);
        }

        /// <summary>
        /// Returns the vector with the coordinates restricted in [0,1]
        /// </summary>
        public static Vector3 Clamp01(this Vector3 vector)
        {
            return new Vector3(Mathf.Clamp01(vector.x), Mathf.Clamp01(vector.y), Mathf.Clamp01(vector.z));
        }

        /// <summary>
        /// Returns the vector with the coordinates restricted in the input range
        /// </summary>
        public static Vector3 Clamp(this Vector3 vector, Vector3 min, Vector3 max)
        {
            return new Vector3(Mathf.Clamp(vector.x, min.x, max.x), Mathf.Clamp(vector.y, min.y, max.y), Mathf.Clamp(vector.z, min.z, max.z));
        }

        /// <summary>
        /// Returns the vector with the coordinates restricted in the input range
        /// </summary>
        public static Vector3 Clamp(this Vector3 vector, float min, float max)
        {
            return new Vector3(Mathf.Clamp(vector.x, min, max), Mathf.Clamp(vector.y, min, max), Mathf.Clamp(vector.z, min, max));
        }

        public static Vector3 Repeat(this Vector3 vector, Vector3 length)
        {
            // Mathf.Repeat wraps each coordinate into [0, length); for example, -1 with length 4
            // gives 3.
            return new Vector3(Mathf.Repeat(vector.x, length.x), Mathf.Repeat(vector.y, length.y), Mathf.Repeat(vector.z, length.z));
        }

        public static Vector3 Repeat(this Vector3 vector, float length)
        {
            return new Vector3(Mathf.Repeat(vector.x, length), Mathf.Repeat(vector.y, length), Mathf.Repeat(vector.z, length));
        }

        /// <summary>
        /// Returns the vector with the positive absolute values of each coordinates.
        /// </summary>
        public static Vector3 Absolute(this Vector3 vector)
        {
            return new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
        }

        /// <summary>
        /// Returns the cross-product of A by B
        /// </summary>
        public static Vector3 CrossProduct(this Vector3 vectorA, Vector3 vectorB)
        {
            // Right-handed formula, so (1,0,0) crossed with (0,1,0) gives (0,0,1); swapping the
            // operands negates the result.
            return new Vector3(
                (vectorA.y * vectorB.z) - (vectorA.z * vectorB.y),
                (vectorA.z * vectorB.x) - (vectorA.x * vectorB.z),
                (vectorA.x * vectorB.y) - (vectorA.y * vectorB.x));
        }

        /// <summary>
        /// Returns the dot-product of A by B
        /// </summary>
        public static float DotProduct(this Vector3 vectorA, Vector3 vectorB)
        {
            return   (vectorA.x * vectorB.x) + (vectorA.y * vectorB.y) + (vectorA.z * vectorB.z);
        }

        public static Vector3 GetInverse(this Vector3 vector)
        {
            // A zero coordinate yields an infinity under float division rather than an exception;
            // DivideBy behaves the same per coordinate, and 0/0 gives NaN.
            return new Vector3(1 / vector.x, 1 / vector.y, 1 / vector.z);
        }

        public static Vector3 DivideBy(this Vector3 vectorA, Vector3 vectorB)
        {
            return new Vector3(vectorA.x / vectorB.x, vectorA.y / vectorB.y, vectorA.z / vectorB.z);
        }

        /// <summary>
        /// Return the vector with coordinates multiplied by each other.
        /// </summary>
        public static Vector3 Multiply(this Vector3 vectorA, Vector3 vectorB)
        {
            return new Vector3(vectorA.x * vectorB.x, vectorA.y * vectorB.y, vectorA.z * vectorB.z);
        }

        /// <summary>
        /// Return the vector with coordinates squared
        /// </summary>
        public static Vector3 Square(this Vector3 vector)
        {
            return new Vector3(vector.x * vector.x, vector.y * vector.y, vector.z * vector.z);
        }

        /// <summary>
        /// Computes the distance between vectorA and vectorB, without using a square-root
        /// </summary>
        public static float SqrDistance(this Vector3 vectorA, Vector3 vectorB)
        {
            // Skips the square root, so it is meant for comparing distances; swapping the
            // arguments gives the same value.
            return (vectorB - vectorA).sqrMagnitude;
        }

        public static Vector3 Rotate(this Vector3 vector, Vector3 rotationAxis, float angleInDegree)
        {
            return Quaternion.AngleAxis(angleInDegree, rotationAxis) * vector;
        }

        public static Vector3 OrbitAround(this Vector3 point, Vector3 center, Vector3 rotationAxis, float angleInDegree)
        {
            // Moves the point into coordinates relative to center, rotates it about an axis
            // through center, then moves it back.
            point -= center;
            point = point.Rotate(rotationAxis, angleInDegree);
            return center + point;
        }

        /// <summary>
        /// Returns this vector projected on a plane defined by the inputted normal.
        /// </summary>
        public static Vector3 ProjectOnPlane(this Vector3 vector, Vector3 planeNormal)
        {
            // planeNormal is a struct copy, so normalizing it leaves the caller's value unchanged
            // and any length works. Example: (1,2,3) with normal (0,2,0) becomes (1,0,3).
            planeNormal.Normalize();
            Vector3 projOnPlane = planeNormal * vector.DotProduct(planeNormal);
            return vector - projOnPlane;
        }

        public static float GetAngle(this Vector3 from, Vector3 to)
        {
            // The clamp keeps Acos defined when rounding pushes the dot product past ±1. The
            // result is in radians in [0, Pi], and it is the angle between the vectors only when
            // both are unit length.
            return Mathf.Acos(Mathf.Clamp(DotProduct(from, to), -1, 1));
        }

        public static float GetAbsoluteAngle(this Vector3 from, Vector3 to)
        {
            // For unit vectors this is at most Pi/2 and gives the same value for θ and Pi − θ;
            // TryGetAngle uses it only to detect vectors nearly parallel to the axis.
            return Mathf.Asin(from.CrossProduct(to).magnitude);
        }

        /// <summary>
        /// Computes the magnitude from the dot-product, without calling the magnitude getter.
        /// </summary>
        public static float ComputeMagnitude(this Vector3 vector)
        {
            return Mathf.Sqrt(vector.DotProduct(vector));
        }

        /// <summary>
        /// Computes the squared magnitude from the dot-product, without calling the sqrMagnitude getter.
        /// </summary>
        public static float ComputeSqrMagnitude(this Vector3 vector)
        {
            return vector.DotProduct(vector);
        }

        /// <summary>
        /// Computes the normalization without calling Normalize or normalized.
        /// </summary>
        public static Vector3 ComputeNormalized(this Vector3 vector)
        {
            float sqrMagnitude = vector.ComputeSqrMagnitude();

            // Mathf.Epsilon is the smallest positive float, so only zero or denormal-length
            // vectors return Vector3.zero.
            if (sqrMagnitude > Mathf.Epsilon)
            {
                return vector / Mathf.Sqrt(sqrMagnitude);
            }

            return Vector3.zero;
        }

        /// <summary>
        /// A 1e-6 threshold shared by DeserializeSplit, SplitDirectionAndMagnitude, TryGetAngle and
        /// TryGetAngleFromPlane.
        /// </summary>
        private const float MIN_MAGNITUDE_TO_NORMALIZE = 1 / 1000000f;

        public static bool TryGetAngle(this Vector3 from, Vector3 to, Vector3 rightHandRotationAxis, out float angle)
        {
            const float minMagnitudeForNormalization = MIN_MAGNITUDE_TO_NORMALIZE;
            float absAngleFrom = from.GetAbsoluteAngle(rightHandRotationAxis);
            float absAngleTo = to.GetAbsoluteAngle(rightHandRotationAxis);

            // When either vector is nearly parallel to the axis, or nearly zero, its projection on
            // the plane normal to the axis has no usable direction, so the method gives 0 and
            // false.
            if (absAngleFrom < minMagnitudeForNormalization || absAngleTo < minMagnitudeForNormalization)
            {
                angle = 0;

                return false;
            }

            // Removes each vector's component along the axis; this is the exact projection only
            // when rightHandRotationAxis is unit length.
            from = (from - (rightHandRotationAxis * from.DotProduct(rightHandRotationAxis))).normalized;
            to = (to - (rightHandRotationAxis * to.DotProduct(rightHandRotationAxis))).normalized;

            angle = from.GetAngle(to);

            // The sign follows the right-hand rule around the axis, so the result lies in [-Pi,
            // Pi]. Example: axis (0,1,0), from (1,0,0), to (0,0,1): the cross product is (0,-1,0),
            // its dot with the axis is -1, so the angle is -Pi/2.
            if (from.CrossProduct(to).DotProduct(rightHandRotationAxis) < 0)
                angle = -angle;

            return true;
        }

        public static float GetAngle(this Vector3 from, Vector3 to, Vector3 rightHandRotationAxis)
        {
            float angle;
            // The bool result is ignored; on failure this returns 0 because TryGetAngle sets angle
            // to 0.
            from.TryGetAngle(to, rightHandRotationAxis, out angle);

            return angle;
        }

        public static bool TryGetAngleFromPlane(this Vector3 vector, Vector3 planeNormal, out float angle, out Vector3 rightHandRotationAxis)
        {
            const float minMagnitudeToNormalize = MIN_MAGNITUDE_TO_NORMALIZE;

            // The axis is perpendicular to both the vector and the normal; its length is near zero
            // when the vector is parallel to the normal or zero.
            rightHandRotationAxis = vector.CrossProduct(planeNormal);

            if (rightHandRotationAxis.magnitude < minMagnitudeToNormalize)
            {
                // In the parallel case the angle is Constants.Pi_2, signed by the side of the
                // plane the vector is on. Mathf.Sign returns 1 for 0, so a zero vector gets the
                // positive value. The method returns false even though angle is set, and the axis
                // is left unnormalized.
                angle = Mathf.Sign(vector.DotProduct(planeNormal)) * Constants.Pi_2;

                return false;
            }

            rightHandRotationAxis.Normalize();

            // Measures from the vector's projection on the plane to the vector itself, around the
            // normalized axis. The result is positive when the vector leans toward planeNormal and
            // negative when it leans away; with normal (0,1,0), normalized (1,1,0) gives +Pi/4 and
            // normalized (1,-1,0) gives -Pi/4.
            return vector.ProjectOnPlane(planeNormal).normalized.TryGetAngle(vector, rightHandRotationAxis, out angle);
        }

        /// <summary>
        /// Each conversion keeps the two named coordinates in that order and drops the third.
        /// </summary>
        public static Vector2 ToVector2XY(this Vector3 vector)
        {
            return new Vector2(vector.x, vector.y);
        }

        public static Vector2 ToVector2XZ(this Vector3 vector)
        {
            return new Vector2(vector.x, vector.z);
        }

        public static Vector2 ToVector2YZ(this Vector3 vector)
        {
            return new Vector2(vector.y, vector.z);
        }
        #endregion
        /// <summary>
        /// Uses the same axis-to-vector mapping as GetDirection.
        /// </summary>
        public static Vector3 GetLocalAxis(Axis localAxis)
        {
            switch (localAxis)
            {
                case Axis.Lateral:
                    return Vector3.right;
                case Axis.Vertical:
                    return Vector3.up;
                case Axis.Longitudinal:
                    return Vector3.forward;
                default:
                    return Vector3.zero;
            }
        }
    }
}
