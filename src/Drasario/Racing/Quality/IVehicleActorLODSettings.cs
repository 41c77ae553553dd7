/*
 * Base for per-quality vehicle part settings. It holds a serialized on-screen ratio kept between 0
 * and 1, and leaves two decisions to subclasses: whether a part type is present, and how a part's
 * asset address becomes a quality-specific one.
 */
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.Racing.Quality
{
    public abstract class IVehicleActorLODSettings
    {
        [SerializeField, Range(0, 1)]
        private float _onScreenRatio = 1;
        public float OnScreenRatio
        {
            get
            {
                return _onScreenRatio;
            }
            set
            {
                // Clamping here keeps values set from code within the same 0 to 1 range the
                // inspector attribute applies, so 1.4 is stored as 1.
                _onScreenRatio = Mathf.Clamp(value, 0, 1);
            }
        } 

        public abstract bool HasPart(VehiclePartTypeDescription partTypeDescription);
        public abstract string ComputeQualityProfiledVehiclePartAddress(VehiclePartTypeDescription partTypeDescription, string assetAddress);
    }
}
