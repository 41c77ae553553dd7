/*
 * Holds one shaft anchor's inertia and ratio; Clone copies both, and passing any other IData type
 * makes the as cast null and throws.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    [System.Serializable]
	public class ShaftAnchorData : IData
	{
		[DtdSerializeField] float _inertia;
		public float Inertia => _inertia;

		[DtdSerializeField] float _ratio;
		public float Ratio => _ratio;

		public virtual void Clone(IData data)
		{
			var shaftAnchorData = data as ShaftAnchorData;

			_inertia = shaftAnchorData._inertia;
			_ratio = shaftAnchorData._ratio;
		}
	}
}
