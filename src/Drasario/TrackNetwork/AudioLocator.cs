using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// AudioLocator class.
	/// </summary>
	[Serializable]
	public class AudioLocator
	{
		#region Properties
		/// <summary>
		/// Name.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private string _name;

		/// <summary>
		/// Model.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private GameObject _model;

		/// <summary>
		/// AudioType.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private string _audioType;

		/// <summary>
		/// Name.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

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
		/// AudioType.
		/// </summary>
		[HideInInspector]
		public string AudioType
		{
			get
			{
				return _audioType;
			}
			set
			{
				_audioType = value;
			}
		}
		#endregion Properties
	}
}
