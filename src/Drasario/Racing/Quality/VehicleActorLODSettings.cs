using Drasario.Racing.Catalogs;
using Drasario.Game.Rendering;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Settings about how vehicle actors should be built on this platform.
    /// This allows for more elaborated customization build cases, that <see cref="VehiclePartsLODQuality"/> doesn't fulfill.
    /// Among what is stored here :
    /// - Bundles path formatting for the applied LOD
    /// </summary>
    [System.Serializable]
    [UseVisualElements]
    public class VehicleActorLODSettings : IVehicleActorLODSettings
    {
        /// <summary>
        /// Used for every part unless an override supplies its own formatting; empty means the
        /// formatting is left to the bundle path helper.
        /// </summary>
        [SerializeField]
        private string _bundlesPathFormatting = string.Empty;

        /// <summary>
        /// Checked in list order; the first entry that lists a part type and matches the requested
        /// style wins.
        /// </summary>
        [SerializeField]
        private List<VehiclePartsLODSettingsOverride> _partsLODOverrides = new List<VehiclePartsLODSettingsOverride>();

        /// <summary>
        /// Formatting to use when vehicles assets are stored in bundles
        /// </summary>
        public string BundlesPathFormatting => _bundlesPathFormatting;

        public override string ToString()
        {
            return _bundlesPathFormatting;
        }

        /// <summary>
        /// A part is kept unless some override lists its type with the Remove style; an empty
        /// override list keeps every part.
        /// </summary>
        public override bool HasPart(VehiclePartTypeDescription partTypeDescription)
        {
            VehiclePartsLODSettingsOverride.OverrideStyle overrideStyle = VehiclePartsLODSettingsOverride.OverrideStyle.PathFormatting;

            foreach (VehiclePartsLODSettingsOverride item in _partsLODOverrides)
            {
                // The style is overwritten by each matching entry, so it must be tested right
                // after each call rather than after the loop.
                if (item.GetOverrideStyle(partTypeDescription, ref overrideStyle) && overrideStyle == VehiclePartsLODSettingsOverride.OverrideStyle.Remove)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns an empty string for a null or empty address, so callers must treat empty as
        /// nothing to load.
        /// </summary>
        public override string ComputeQualityProfiledVehiclePartAddress(VehiclePartTypeDescription partTypeDescription, string assetAddress)
        {
            if(string.IsNullOrEmpty(assetAddress))
            {
                return string.Empty;
            }

            // The suffix is stripped before formatting so an address that already carries it is
            // not formatted twice.
            StripToRawAddress(ref assetAddress);

            string pathFormatting = string.Empty;
            VehiclePartsLODSettingsOverride.OverrideStyle overrideStyle = VehiclePartsLODSettingsOverride.OverrideStyle.PathFormatting;

            foreach (VehiclePartsLODSettingsOverride item in _partsLODOverrides)
            {
                if(item.GetOverrideStyle(partTypeDescription, ref overrideStyle) && overrideStyle == VehiclePartsLODSettingsOverride.OverrideStyle.PathFormatting)
                {
                    // An override with an empty formatting still ends the search, and the global
                    // formatting is then used instead.
                    pathFormatting = item.OverriddenBundlePathFormatting;
                    break;
                }
            }
            

            if (string.IsNullOrEmpty(pathFormatting))
            {
                pathFormatting = BundlesPathFormatting;
            }

            return GraphicsQualityHelper.FormatSafeBundlePath(assetAddress, pathFormatting);
        }

        /// <summary>
        /// Conditional deterministic stripping, in order to get the clean unbundled part Address from a partAddress that may have a *_RES* suffix
        /// </summary>
        public void StripToRawAddress(ref string address)
        {
            // Remove RES suffix, used to force asset offload in graphics quality output, for GPU optimisation
            int resSuffixStart = address.IndexOf("_RES");
            // Everything from the first occurrence onward is cut, so "Hood_RES_A" and "Hood_RES"
            // both become "Hood".
            if (resSuffixStart > -1)
            {
                address = address.Substring(0, resSuffixStart);
            }
        }
    }
}
