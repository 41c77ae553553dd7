using System.Collections.Generic;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.TrackNetwork {
	/// <summary>
	/// Association between a trunk (flow of cars) and another trunk or multiple trunks.
	/// For trunk 0 (first one), trunksToTrunks[0] represent the indices of the other trunks (for example 2 others trunks).
	/// </summary>
	public class TrunkToTrunksAssociations
	{
		[DtdSerializeField]
		private List<AssociatedTrunks> _associations;
		public List<AssociatedTrunks> Associations
		{
			get
			{
				return _associations;
			}
			set
			{
				_associations = value;
			}
		}

		/// <summary>
		/// An empty list counts as invalid, just like a missing one.
		/// </summary>
		public bool IsValid()
		{
			return _associations != null && _associations.Count > 0;
		}

		/// <summary>
		/// One empty entry is created per trunk, so entries can be looked up by trunk index.
		/// </summary>
		public void Initialize(int trunkCount)
		{
			_associations = new List<AssociatedTrunks>(trunkCount);
			for (int i = 0; i < trunkCount; i++)
			{
				_associations.Add(new AssociatedTrunks());
			}
		}

		/// <summary>
		/// Indices of the associated trunks.
		/// </summary>
		public class AssociatedTrunks
		{
			public List<int> TrunkIndices
			{
				get
				{
					return _trunkIndices;
				}
			}

			[DtdSerializeField]
			private List<int> _trunkIndices = new List<int>();
		}
	}
}
