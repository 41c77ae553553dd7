using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.StoreContent
{
    /// <summary>
    /// The DLCs and consumables sold for the game, each with its store identifiers.
    /// </summary>
    [CreateAssetMenu(fileName = "ContentStoreParameters", menuName = "ScriptableObjects/ContentStoreParameters", order = 1)]
    public sealed class ContentStoreParameters : ScriptableObject
    {
        [SerializeField] private List<DLCIdentifier> _dlcs = new List<DLCIdentifier>();
        [SerializeField] private List<DLCIdentifier> _consumables = new List<DLCIdentifier>();

        public List<DLCIdentifier> DLCs => _dlcs;
        public List<DLCIdentifier> Consumables => _consumables;

        /// <summary>
        /// Looks the GUID up among the DLCs first, then among the consumables.
        /// </summary>
        public bool TryGetDLCOrConsumable(DrasarioGUID storeGuid, out DLCIdentifier identifier)
        {
            identifier = Find(_dlcs, storeGuid) ?? Find(_consumables, storeGuid);
            return identifier != null;
        }

        static DLCIdentifier Find(List<DLCIdentifier> identifiers, DrasarioGUID storeGuid)
        {
            if (identifiers == null)
                return null;
            for (int i = 0; i < identifiers.Count; i++)
            {
                if (identifiers[i] != null && identifiers[i].DLCGuid == storeGuid)
                    return identifiers[i];
            }
            return null;
        }
    }
}
