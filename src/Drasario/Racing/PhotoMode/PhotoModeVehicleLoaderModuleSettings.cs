/*
 * ScriptableObject asset that gives the photo mode vehicle loader its actor prefab, its default
 * model id and the shadow shader used in transparent mode. The loader copies these values in its
 * constructor. Compiler warning 0618, about use of obsolete members, is suppressed for this class.
 */
namespace Drasario.Racing.PhotoMode
{
    using UnityEngine;
    using Drasario.Core;
    using Drasario.Racing.Actor.VehicleActor;

    using CustomAttribute = Drasario.Common.UseVisualElementsAttribute;

    /// <summary>
    /// Settings.
    /// </summary>
#pragma warning disable 0618
    [CustomAttribute]
    public class PhotoModeVehicleLoaderModuleSettings : ScriptableObject
    {
        [SerializeField]
        private VehicleActor _vehiclePrefab = null;

        /// <summary>
        /// The linker attribute ties this id to VehicleModel entries. LoadDefaultVehicle loads
        /// nothing if the catalog returns no model for it.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(Catalogs.VehicleModel))]
        private UniqueId _defaultModelUniqueId = UniqueId.Invalid;

        [SerializeField]
        private Shader _transparentModeShadowShader;

        public VehicleActor VehiclePrefab
        {
            get
            {
                return _vehiclePrefab;
            }
        }

        public UniqueId DefaultModelUniqueId
        {
            get
            {
                return _defaultModelUniqueId;
            }
        }

        public Shader TransparentModeShadowShader
        {
            get
            {
                return _transparentModeShadowShader;
            }
        }
    }
}
