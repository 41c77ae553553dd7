/*
 * Holds serializable settings that pair a source texture name with a target texture and a shader
 * parameter name. Each property reads or writes its backing field directly, with no checks or side
 * effects.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// TexturePatch class.
	/// </summary>
	[Serializable]
	public class TexturePatch
	{
		#region Properties
		/// <summary>
		/// SourceTextureName.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private string _sourceTextureName;

		/// <summary>
		/// shaderParameterName.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private string _shaderParameterName = "_MainTex1";

		/// <summary>
		/// TargetTexture.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private Texture _targetTexture;

		/// <summary>
		/// SourceTextureName.
		/// </summary>
		public string SourceTextureName
		{
			get
			{
				return _sourceTextureName;
			}
			set
			{
				_sourceTextureName = value;
			}
		}

		/// <summary>
		/// shaderParameterName.
		/// </summary>
		public string ShaderParameterName
		{
			// The shader parameter name defaults to _MainTex1 until it is set; null or empty
			// values are stored as given.
			get
			{
				return _shaderParameterName;
			}
			set
			{
				_shaderParameterName = value;
			}
		}

		/// <summary>
		/// TargetTexture.
		/// </summary>
		public Texture TargetTexture
		{
			get
			{
				return _targetTexture;
			}
			set
			{
				_targetTexture = value;
			}
		}
		#endregion Properties
	}
}
