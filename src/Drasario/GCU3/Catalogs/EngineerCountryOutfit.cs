/*
 * Pairs a country, linked to a CountryDescription, with the body prefab an engineer wears there.
 * The country starts invalid and the prefab at its default until set in data.
 */
using System;

using Drasario.Serialization;
using Drasario.Core.Catalogs;
using Drasario.Core;
using Drasario.GCA.Catalogs;

using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
	[Serializable]
	public sealed class EngineerCountryOutfit
	{
		public UniqueId Country => _country;
		
		public AddressableReference BodyPrefab => _bodyPrefab;
		
		[DtdSerializeField]
		[UniqueIdLinker(typeof(CountryDescription))]
		private UniqueId _country = UniqueId.Invalid;

		[DtdSerializeField]
		[AddressableReferenceType(typeof(GameObject))]
		private AddressableReference _bodyPrefab = AddressableReference.Default;
	}
}
