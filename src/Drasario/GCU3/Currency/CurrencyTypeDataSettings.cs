/*
 * Asset listing the configured CurrencyType entries, with linear lookups by UniqueId that go by
 * the first entry whose id matches.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Game;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Currency
{
    [UseVisualElements]
    public sealed class CurrencyTypeDataSettings : ScriptableObject
    {
        [SerializeField] private List<CurrencyType> _currencies = new List<CurrencyType>();
        public IReadOnlyList<CurrencyType> Currencies => _currencies;
        
        /// <summary>
        /// The id is passed by readonly reference; on a miss the out value is null and false is
        /// returned.
        /// </summary>
        public bool TryGetCurrencyType(in UniqueId uniqueId, out CurrencyType currencyTypeResult)
        {
            foreach (CurrencyType currencyType in Currencies)
            {
                if (currencyType.UniqueId != uniqueId)
                    continue;

                currencyTypeResult = currencyType;
                return true;
            }
            currencyTypeResult = null;
            return false;
        }

        public bool IsCurrencyResource(in UniqueId uniqueId)
        {
            foreach (CurrencyType currencyType in Currencies)
            {
                if (currencyType.UniqueId != uniqueId)
                    continue;

                // Only the first matching entry decides; an id with no entry also yields false, so
                // a false result does not tell an unknown id from a non-resource one.
                return currencyType.IsResource;
            }
            return false;
        }
    }
}
