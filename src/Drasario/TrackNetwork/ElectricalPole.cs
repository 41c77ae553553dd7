using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// ElectricalPole class.
	/// </summary>
	[Serializable]
	public class ElectricalPole
	{
		#region Properties
		/// <summary>
		/// Model.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private GameObject _model;

		/// <summary>
		/// CableMaterial.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private Material _cableMaterial;

		/// <summary>
		/// CableUvTileOffset.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private Vector4 _cableUvTileOffset;

		/// <summary>
		/// CableRadius.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private float _cableRadius = 0.03f;

		/// <summary>
		/// CableGravity.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private float _cableGravity = 1.5f;

		/// <summary>
		/// RotationBias.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private float _rotationBias;

		/// <summary>
		/// ScaleBias.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private float _scaleBias;

		/// <summary>
		/// Model.
		/// </summary>
		public GameObject Model
		{
			get
			{
				return _model;
			}
			set
			{
				_model = value;
			}
		}

		/// <summary>
		/// CableMaterial.
		/// </summary>
		public Material CableMaterial
		{
			get
			{
				return _cableMaterial;
			}
			set
			{
				_cableMaterial = value;
			}
		}

		/// <summary>
		/// CableUvTileOffset.
		/// </summary>
		[HideInInspector]
		public Vector4 CableUvTileOffset
		{
			get
			{
				return _cableUvTileOffset;
			}
			set
			{
				_cableUvTileOffset = value;
			}
		}

		/// <summary>
		/// TextureSize.
		/// </summary>
		public int TextureSize
		{
			get
			{
				return ComputeTextureSize();
			}
		}

		/// <summary>
		/// CableUv_X.
		/// </summary>
		public int CableUv_X
		{
			get
			{
				// Stores normalized UVs and shows them in pixels. For a 1024 texture, z = 0.25
				// reads as 256. Casting to int truncates, so a pixel value set and then read back
				// can come out one lower after rounding.
				return (int)(_cableUvTileOffset.z * TextureSize);
			}
			set
			{
				_cableUvTileOffset.z = (float)value / TextureSize;
			}
		}

		/// <summary>
		/// CableUv_Y.
		/// </summary>
		public int CableUv_Y
		{
			get
			{
				return (int)(_cableUvTileOffset.w * TextureSize);
			}
			set
			{
				_cableUvTileOffset.w = (float)value / TextureSize;
			}
		}

		/// <summary>
		/// CableUv_Width.
		/// </summary>
		public int CableUv_Width
		{
			get
			{
				return (int)(_cableUvTileOffset.x * TextureSize);
			}
			set
			{
				_cableUvTileOffset.x = (float)value / TextureSize;
			}
		}

		/// <summary>
		/// CableUv_Height.
		/// </summary>
		public int CableUv_Height
		{
			get
			{
				return (int)(_cableUvTileOffset.y * TextureSize);
			}
			set
			{
				_cableUvTileOffset.y = (float)value / TextureSize;
			}
		}

		/// <summary>
		/// CableRadius.
		/// </summary>
		public float CableRadius
		{
			get
			{
				return _cableRadius;
			}
			set
			{
				_cableRadius = value;
			}
		}

		/// <summary>
		/// CableGravity.
		/// </summary>
		public float CableGravity
		{
			get
			{
				return _cableGravity;
			}
			set
			{
				_cableGravity = value;
			}
		}

		/// <summary>
		/// RotationBias.
		/// </summary>
		public float RotationBias
		{
			get
			{
				return _rotationBias;
			}
			set
			{
				_rotationBias = value;
			}
		}

		/// <summary>
		/// ScaleBias.
		/// </summary>
		public float ScaleBias
		{
			get
			{
				return _scaleBias;
			}
			set
			{
				_scaleBias = value;
			}
		}
		#endregion Properties

		/// <summary>
		/// Constructor.
		/// </summary>
		public ElectricalPole()
		{
			// Full tile (scale 1, 1) with no offset, which covers the whole texture.
			_cableUvTileOffset = new Vector4(1, 1, 0, 0);
		}

		/// <summary>
		/// Compute cable material's textures' size.
		/// </summary>
		/// <returns>The texture's size.</returns>
		public int ComputeTextureSize()
		{
			// Uses 1024 when there is no material or no _MainTex. Otherwise it uses the texture
			// width, and width is used for both axes.
			int textureSize = 1024;

			if (_cableMaterial != null)
			{
				Texture texture = _cableMaterial.GetTexture("_MainTex");

				if (texture != null)
				{
					textureSize = texture.width;
				}
			}

			return textureSize;
		}
	}
}
