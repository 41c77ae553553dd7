using System;
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
	/// <summary>
	/// Barrier class.
	/// </summary>
	[Serializable]
	public class Barrier
	{
		#region BarrierLoop
		/// <summary>
		/// BarrierLoop
		/// </summary>
		[Serializable]
		public class BarrierLoop
		{
			/// <summary>
			/// Model.
			/// </summary>
			[DtdSerializeField]
			[SerializeField, HideInInspector]
			private GameObject _model;

			/// <summary>
			/// Repartition.
			/// </summary>
			[DtdSerializeField]
			[SerializeField, HideInInspector]
			private int _repartition = 100;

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
			/// Repartition.
			/// </summary>
			public int Repartition
			{
				get
				{
					return _repartition;
				}
				set
				{
					_repartition = value;
				}
			}
		}
		#endregion
		#region Properties
		/// <summary>
		/// Loops.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private List<BarrierLoop> _loops;

		/// <summary>
		/// Begin.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private GameObject _begin;

		/// <summary>
		/// End.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private GameObject _end;

		/// <summary>
		/// BeginEnd.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private GameObject _beginEnd;

		/// <summary>
		/// SideIncludeNames.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private List<string> _sideIncludeNames;

		/// <summary>
		/// SideExcludeNames.
		/// </summary>
		[DtdSerializeField]
		[SerializeField, HideInInspector]
		private List<string> _sideExcludeNames;

		/// <summary>
		/// Loops.
		/// </summary>
		public List<BarrierLoop> Loops
		{
			get
			{
				return _loops;
			}
			set
			{
				_loops = value;
			}
		}

		/// <summary>
		/// Begin.
		/// </summary>
		public GameObject Begin
		{
			get
			{
				return _begin;
			}
			set
			{
				_begin = value;
			}
		}

		/// <summary>
		/// End.
		/// </summary>
		public GameObject End
		{
			get
			{
				return _end;
			}
			set
			{
				_end = value;
			}
		}

		/// <summary>
		/// BeginEnd.
		/// </summary>
		public GameObject BeginEnd
		{
			get
			{
				return _beginEnd;
			}
			set
			{
				_beginEnd = value;
			}
		}

		/// <summary>
		/// SideIncludeNames.
		/// </summary>
		public List<string> SideIncludeNames
		{
			get
			{
				return _sideIncludeNames;
			}
			set
			{
				_sideIncludeNames = value;
			}
		}

		/// <summary>
		/// SideExcludeNames.
		/// </summary>
		public List<string> SideExcludeNames
		{
			get
			{
				return _sideExcludeNames;
			}
			set
			{
				_sideExcludeNames = value;
			}
		}
		#endregion Properties

		/// <summary>
		/// Constructor.
		/// </summary>
		public Barrier()
		{
			// The lists start empty so callers can add to them without checking for null.
			_loops = new List<BarrierLoop>();
			// These lists of side names decide which sides get the barrier.
			_sideIncludeNames = new List<string>();
			_sideExcludeNames = new List<string>();
		}
	}
}
