/*
 * Reads and writes Unity quaternions through the project's serialization writer and reader, and
 * adds NaN checks, normalization and local-axis helpers. There are three encodings: full 32-bit
 * floats, 16-bit components through the float encoders, or components packed into 4 or 8 bytes.
 * Each writer has a matching reader, and both must use the same method and packing size, because
 * no format tag is written. The packed formats lose precision, and the decoded quaternion is not
 * renormalized; GetNormalized can restore unit length.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    public static class QuaternionExtensions
	{
		public static bool IsValid(this Quaternion quaternion)
		{
			// Only NaN is rejected, so a quaternion with infinite components still counts as
			// valid.
			return !float.IsNaN(quaternion.w) && !float.IsNaN(quaternion.x) && !float.IsNaN(quaternion.y) && !float.IsNaN(quaternion.z);
		}

		public static void Serialize(this Quaternion quaternion, SerializationWriter writer)
		{
			// The order is w, x, y, z, and Deserialize reads the fields back in this same order.
			writer.Write(quaternion.w);
			writer.Write(quaternion.x);
			writer.Write(quaternion.y);
			writer.Write(quaternion.z);
		}

		public static void Deserialize(this ref Quaternion quaternion, SerializationReader reader)
		{
			quaternion.w = reader.ReadSingle();
			quaternion.x = reader.ReadSingle();
			quaternion.y = reader.ReadSingle();
			quaternion.z = reader.ReadSingle();
		}

		public static void SerializeOptimized(this Quaternion quaternion, SerializationWriter writer)
		{
			// Each component goes through EncodeToShort in w, x, y, z order, and it pairs only
			// with the DeserializeOptimized overload that takes no packing size.
			writer.Write(quaternion.w.EncodeToShort());
			writer.Write(quaternion.x.EncodeToShort());
			writer.Write(quaternion.y.EncodeToShort());
			writer.Write(quaternion.z.EncodeToShort());
		}

		public static void DeserializeOptimized(ref Quaternion quaternion, SerializationReader reader)
		{
			quaternion.w = reader.ReadInt16().DecodeToSingle();
			quaternion.x = reader.ReadInt16().DecodeToSingle();
			quaternion.y = reader.ReadInt16().DecodeToSingle();
			quaternion.z = reader.ReadInt16().DecodeToSingle();
		}

		public static Vector3 GetLocalXAxis(this Quaternion quaternion)
		{
			// Rotates the unit right vector, which gives the X axis of the rotated frame; the Y
			// and Z helpers below work the same way.
			return quaternion * Vector3.right;
		}

		public static Vector3 GetLocalYAxis(this Quaternion quaternion)
		{
			return quaternion * Vector3.up;
		}

		public static Vector3 GetLocalZAxis(this Quaternion quaternion)
		{
			return quaternion * Vector3.forward;
		}

		public static void SerializeOptimized(
			this Quaternion quaternion,
			SerializationWriter writer,
			RealTimeNetwork.QuaternionPackingSize packingSize)
		{
			// Shifts each component from [-1, 1] to [0, 1] so it can be stored unsigned; -1 maps
			// to 0 and 1 maps to 1.
			var normalizedQuat = ((new Vector4(quaternion.x, quaternion.y, quaternion.z, quaternion.w) + Vector4.one) * 0.5f);

			switch (packingSize)
			{
				case Common.RealTimeNetwork.QuaternionPackingSize.Bytes4:
					// Scales each component to 8 bits by truncation, with x in the low byte and w
					// in the high byte. Example: x = 0 becomes 0.5, then 127.5, and is stored as
					// 127.
					uint x = (uint)(normalizedQuat.x * 255) & 0xFF;
					uint y = (uint)(normalizedQuat.y * 255) & 0xFF;
					uint z = (uint)(normalizedQuat.z * 255) & 0xFF;
					uint w = (uint)(normalizedQuat.w * 255) & 0xFF;

					uint info = x | (y << 8) | (z << 16) | (w << 24);
					writer.Write(info);
					break;

				case Common.RealTimeNetwork.QuaternionPackingSize.Bytes8:
					// Uses the same layout with 16 bits per component: x = 0 becomes 32767.5 and
					// is stored as 32767.
					ulong xx = (ulong)(normalizedQuat.x * ushort.MaxValue) & 0xFFFF;
					ulong yy = (ulong)(normalizedQuat.y * ushort.MaxValue) & 0xFFFF;
					ulong zz = (ulong)(normalizedQuat.z * ushort.MaxValue) & 0xFFFF;
					ulong ww = (ulong)(normalizedQuat.w * ushort.MaxValue) & 0xFFFF;

					ulong info64 = xx | (yy << 16) | (zz << 32) | (ww << 48);
					writer.Write(info64);
					break;

				case Common.RealTimeNetwork.QuaternionPackingSize.Bytes16:
					// Full precision: sixteen bytes, written exactly as Serialize writes them.
					quaternion.Serialize(writer);
					break;
			}
		}

		public static void DeserializeOptimized(
			ref Quaternion quaternion,
			SerializationReader reader,
			RealTimeNetwork.QuaternionPackingSize packingSize)
		{
			switch (packingSize)
			{
				case Common.RealTimeNetwork.QuaternionPackingSize.Bytes4:
					uint info = reader.ReadUInt32();

					var normalizedQuat = new Vector4();
					// Reverses the packing. A stored 127 decodes to 127/255 ≈ 0.498, then 2·0.498
					// − 1 ≈ −0.004, so a zero component comes back slightly off.
					normalizedQuat.x = (float)(info & 0xFF) / 255.0f;
					normalizedQuat.y = (float)((info >> 8) & 0xFF) / 255.0f;
					normalizedQuat.z = (float)((info >> 16) & 0xFF) / 255.0f;
					normalizedQuat.w = (float)((info >> 24) & 0xFF) / 255.0f;

					normalizedQuat = (normalizedQuat * 2) - Vector4.one;

					quaternion = new Quaternion(normalizedQuat.x, normalizedQuat.y, normalizedQuat.z, normalizedQuat.w);
					break;

				case Common.RealTimeNetwork.QuaternionPackingSize.Bytes8:
					ulong info64 = reader.ReadUInt64();

					// normalizedQuat was declared in the Bytes4 section, and switch sections share
					// one scope, so it is only reassigned here.
					normalizedQuat = new Vector4();
					// Example: 32767/65535 ≈ 0.499992, which gives about −0.000015 after the shift
					// back.
					normalizedQuat.x = (float)(info64 & 0xFFFF) / (float)ushort.MaxValue;
					normalizedQuat.y = (float)((info64 >> 16) & 0xFFFF) / (float)ushort.MaxValue;
					normalizedQuat.z = (float)((info64 >> 32) & 0xFFFF) / (float)ushort.MaxValue;
					normalizedQuat.w = (float)((info64 >> 48) & 0xFFFF) / (float)ushort.MaxValue;

					normalizedQuat = (normalizedQuat * 2) - Vector4.one;

					quaternion = new Quaternion(normalizedQuat.x, normalizedQuat.y, normalizedQuat.z, normalizedQuat.w);
					break;

				case Common.RealTimeNetwork.QuaternionPackingSize.Bytes16:
					Deserialize(ref quaternion, reader);
					break;
			}
		}

        public static Quaternion GetNormalized(this Quaternion q)
        {
            // An all-zero quaternion makes invLength infinite and every component NaN, which
            // IsValid then reports as invalid.
            float invLength = 1.0f / Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            q.x *= invLength;
            q.y *= invLength;
            q.z *= invLength;
            q.w *= invLength;
            return q;
        }
    }
}
