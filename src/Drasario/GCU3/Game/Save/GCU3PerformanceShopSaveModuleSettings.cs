/*
 * Holds editor-set defaults for the Japan and France performance shops: one grid settings object
 * and one set of permission flags per shop, each exposed through a read-write property. The
 * permission flags start from the matching PermissionsPreset value. The grid settings stay unset
 * until they are assigned in the inspector or through their setters.
 */
using Drasario.Game.Save;
using Drasario.GCU3.Game.PerformanceShop;
using JetBrains.Annotations;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// Editor-tuned defaults for the two performance shops: a default grid layout and a set of
    /// permission flags for each.
    /// </summary>
    public sealed class GCU3PerformanceShopSaveModuleSettings : ISaveModuleSettings
    {
        [Header("Default Performance Shop Configurations")] [SerializeField]
        private PerformanceShopGridSettings _defaultJapanPerformanceShopGridSettings;

        [SerializeField] private PerformanceShopGridSettings _defaultFrancePerformanceShopGridSettings;

        /// <summary>
        /// The preset is only the initial value: a value serialized on the asset, or one assigned
        /// through the setter, replaces it.
        /// </summary>
        [Header("Performance Shop Permissions")]
        [SerializeField] private PermissionFlags _japanPerformanceShopPermissionFlags = PermissionsPreset.Japan;

        public PermissionFlags JapanPerformanceShopPermissionFlags
        {
            get => _japanPerformanceShopPermissionFlags;
            set => _japanPerformanceShopPermissionFlags = value;
        }

        [SerializeField] private PermissionFlags _francePerformanceShopPermissionFlags = PermissionsPreset.France;

        public PermissionFlags FrancePerformanceShopPermissionFlags
        {
            get => _francePerformanceShopPermissionFlags;
            set => _francePerformanceShopPermissionFlags = value;
        }

        public PerformanceShopGridSettings DefaultJapanPerformanceShopGridSettings
        {
            get => _defaultJapanPerformanceShopGridSettings;
            set => _defaultJapanPerformanceShopGridSettings = value;
        }

        public PerformanceShopGridSettings DefaultFrancePerformanceShopGridSettings
        {
            get => _defaultFrancePerformanceShopGridSettings;
            set => _defaultFrancePerformanceShopGridSettings = value;
        }
    }
}
