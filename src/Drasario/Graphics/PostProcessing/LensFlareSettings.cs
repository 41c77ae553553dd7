/*
 * Describes a set of lens flares for a creatable asset, plus blendable strength, luma threshold
 * and off-screen border values. Each Flare packs into three Vector4s, and PackFlares lays up to
 * MaximumCount of them into one fixed-size array. AddFlare, RemoveFlare and SortFlares rebuild the
 * flare array through a temporary list. Only the Parameters struct goes through CopyData and
 * BlendSettings; the flares and the texture are read through their own members. The static
 * Modified flag is shared by every instance and is raised on add and remove.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing {
	[CreateAssetMenu(fileName = "LensFlareSettings", menuName = "Drasario/Graphics/SRP/PostProcessSettings/LensFlareSettings")]
	public class LensFlareSettings : PostProcessSettings {

		[Serializable] public struct Flare {
			[SerializeField] float _position;
			[SerializeField] float _size;
			[SerializeField] bool _rotate;
			[SerializeField] float _baseRotation;
			[SerializeField] float _intensity;
			[SerializeField] bool _keepSquare;
			[SerializeField] Sprite _sprite;

			/// <summary>
			/// Each flare takes three Vector4s, so PackedSize is 3 * 4 * 4 = 48 bytes.
			/// </summary>
			public static readonly int PackedVector4Count = 3;
			public static readonly int PackedSize = PackedVector4Count * 4 * sizeof(float);
			public static readonly int MaximumCount = 25;

			public float Position => _position;

			public void SetDefaultValues() {
				_position = 0f;
				_size = 0.1f;
				_rotate = false;
				_baseRotation = 0f;
				_intensity = 1f;
				_keepSquare = true;
				_sprite = null;
			}

			/// <summary>
			/// The first vector holds position, size, rotate flag and base rotation. The second
			/// holds intensity and the keep-square flag, with z and w left 0. The third holds the
			/// sprite rect's offset and size as fractions of its texture; a 64x64 rect at (64, 0)
			/// in a 256x128 texture gives offsets (0.25, 0) and sizes (0.25, 0.5).
			/// </summary>
			public void PackTo(ref Vector4[] data, int offset) {
				data[offset + 0] = new Vector4(
						_position,
						_size,
						_rotate ? 1f : 0f,
						_baseRotation);
				data[offset + 1] = new Vector4(
						_intensity,
						_keepSquare ? 1f : 0f);
				Vector2 offsets;
				Vector2 sizes;
				// Without a sprite the whole texture is covered: offset 0, size 1.
				if (_sprite == null) {
					offsets = Vector2.zero;
					sizes = Vector2.one;
				} else {
					var texSize = new Vector2(_sprite.texture.width, _sprite.texture.height);
					offsets = _sprite.rect.position / texSize;
					sizes = _sprite.rect.size / texSize;
				}
				data[offset + 2] = new Vector4(
						offsets.x,
						offsets.y,
						sizes.x,
						sizes.y);
			}
		}

		[Serializable] public struct Parameters {
			[SerializeField] public float strength;
			[SerializeField] public float lumaThreshold;
			[SerializeField] public Vector2 outOfScreenBorders;

			public static Parameters Default {
				get { return new Parameters { strength = 1.0f, lumaThreshold = 0.5f, outOfScreenBorders = new Vector2(0.1f, 0.1f) }; }
			}
		}

        public static bool Modified = false;
		public static readonly PostProcessSettingsType Type = CreateType(nameof(LensFlareSettings));

		[SerializeField] Flare[] _flares;
		[SerializeField] Parameters _parameters = Parameters.Default;
		[SerializeField] Texture2D _texture;

		public int FlareCount {
			get {
				if (_flares == null)
					return 0;
				// Flares past MaximumCount, the buffers' size, are not packed and not drawn.
				return Mathf.Min(_flares.Length, Flare.MaximumCount);
			}
		}

		public Texture2D Texture => _texture;

		public void AddFlare() {
			Flare flare = new Flare();
			flare.SetDefaultValues();

			List<Flare> flares;
			if (_flares != null)
				flares = new List<Flare>(_flares);
			else
				flares = new List<Flare>();
			// A new flare is inserted at index 0, ahead of the existing ones, until SortFlares
			// reorders them.
			flares.Insert(0, flare);
			_flares = flares.ToArray();

			Modified = true;
		}

		public void RemoveFlare(int id) {
			var flares = new List<Flare>(_flares);
			flares.RemoveAt(id);
			_flares = flares.ToArray();

			Modified = true;
		}

		public void SortFlares() {
			var flares = new List<Flare>(_flares);
			// Orders by Position from highest to lowest; unlike add and remove, this does not set
			// Modified.
			flares.Sort((a, b) => b.Position.CompareTo(a.Position));
			_flares = flares.ToArray();
		}

		public Vector4[] PackFlares() {
			// The buffer always holds MaximumCount flares. Unused slots stay zero, and flares
			// beyond the first 25 are not packed.
			var packedFlares = new Vector4[Flare.MaximumCount * Flare.PackedVector4Count];
			for (int i = 0; i < FlareCount; ++i) {
				_flares[i].PackTo(ref packedFlares, i * Flare.PackedVector4Count);
			}
			return packedFlares;
		}

		public override void ResetToDefault()
		{
			_parameters = Parameters.Default;
		}

		public override unsafe void BlendSettings(float weightsSum, float[] weights, byte* inputs, int inputCount, byte* output) {
			unsafe {
			   Parameters* inputData = (Parameters*)inputs;
			   Parameters* outputData = (Parameters*)output;

			   *outputData = *inputData;
			   // Every field other than strength comes from the first input. Strength alone is
			   // weighted, with the sum clamped to at least 1.
			   outputData->strength = 0.0f;
			   weightsSum = Mathf.Max(weightsSum, 1.0f);

			   for (int i = 0; i < inputCount; ++i) {
					float weight = weights[i] / weightsSum;
					outputData->strength += inputData[i].strength * weight;
				}
			}
		}

		public override unsafe void CopyData(byte* dest, out int size) {
		   size = UnsafeUtility.SizeOf<Parameters>();
		   fixed (void* src = &_parameters)
				UnsafeUtility.MemCpy(dest, src, size);
		}

		public override PostProcessSettingsType GetPostProcessSettingsType() => Type;
	}
}
