/*
 * Serialized values for how the player interacts with a part type: a localized name key, the parts
 * progression style, a hotspot name, a UI position offset, and a camera local position and target.
 * It only stores and exposes these values.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypePlayerInteractions
    {
        [DtdSerializeField]
        private string _localizedNameKey = "PARTS_XXX";
        
        [DtdSerializeField]
        private PartTypePartsProgression _partsProgression = PartTypePartsProgression.Linear;

        [DtdSerializeField]
        private string _hotspotName = string.Empty;
        
        /// <summary>
        /// The UI offset and both camera positions default to the zero vector.
        /// </summary>
        [DtdSerializeField]
        private Vector3 _uiPositionOffset = Vector3.zero;

        [DtdSerializeField]
        private Vector3 _cameraLocalPosition = Vector3.zero;
        
        [DtdSerializeField]
        private Vector3 _cameraLocalTargetPosition = Vector3.zero;

        public string LocalizedNameKey => _localizedNameKey;
        public PartTypePartsProgression PartsProgression => _partsProgression;
        public string HotspotName => _hotspotName;
        public Vector3 UIPositionOffset => _uiPositionOffset;
        public Vector3 CameraLocalPosition => _cameraLocalPosition;
        public Vector3 CameraLocalTargetPosition => _cameraLocalTargetPosition;
    }
}
