/*
 * Declares the catalog data type and a catalog that reads its PurchaseDescription from the
 * inherited Data.Configuration. The catalog forwards price coherency checks and item lookups to
 * that description. When no description is loaded, it logs and returns false for the check and
 * returns null for a lookup.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Purchase;
using Drasario.Serialization;
using System;
using UnityEngine;

namespace Purchase
{
    [Serializable]
    public class PurchaseCatalogData : IConfigurationDatabaseData<PurchaseDescription, PurchaseDescription, PurchaseCatalog>
    {

    }

    [Serializable]
    public class PurchaseCatalog : IConfigurationBuildableCatalog<PurchaseCatalog, PurchaseCatalogData, PurchaseDescription, PurchaseDescription>
    {
        /// <summary>
        /// The Description property reads Data, not this field.
        /// </summary>
        PurchaseCatalogData _purchaseData = new PurchaseCatalogData();

        PurchaseDescription Description => Data.Configuration;

        public bool CheckPriceCoherency()
        {
            // ReferenceEquals tests for a real null reference and bypasses any overloaded equality
            // on the description type.
            if (ReferenceEquals(Description, null))
            {
                Drasario.Common.Logger.LogError(GetType().Name, "No purchase description found");
                return false;
            }

            return Description.CheckPriceCoherency();
        }

        public PurchaseDescription GetDescription()
        {
            return Description;
        }

        public ItemDescription GetItemDescription(IPurchasable purchasable)
        {
            if (!ReferenceEquals(Description, null))
            {
                return Description.GetItemDescription(purchasable);
            }

            return null;
        }
    }
}
