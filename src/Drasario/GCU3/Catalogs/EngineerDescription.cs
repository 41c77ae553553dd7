/*
 * Describes an engineer as a list of per-country outfits; GetOutfitForCountry scans that list to
 * find the outfit for one country.
 */
using System.Collections.Generic;

using Drasario.Serialization;
using Drasario.Core.FileSystem;
using Drasario.Core;
using Drasario.Common;

namespace Drasario.GCU3.Catalogs
{
	public sealed class EngineerDescription : IDescription
	{
		public EngineerCountryOutfit GetOutfitForCountry(UniqueId countryId)
		{
			// Scans in list order and returns the first outfit whose country equals countryId, so
			// later duplicates are ignored; no match gives null.
			foreach (EngineerCountryOutfit countryOutfit in _countryOutfits)
			{
				if (countryOutfit.Country == countryId)
				{
					return countryOutfit;
				}
			}

			return null;
		}

		[DtdSerializeField] private string _editionName = string.Empty;

		[ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutOnList)]
		[DtdSerializeField]
		private List<EngineerCountryOutfit> _countryOutfits = new List<EngineerCountryOutfit>();
	}
}
