/*
 * A serializable pair of a decal target and a decal id, filled by the two-argument constructor.
 * The parameterless constructor leaves the target at its default and the id at UniqueId.Invalid.
 * VehicleConfiguration reads only DecalUniqueId, and only from the first entry of its decal list.
 */
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Vehicle.Configuration
{
    [System.Serializable]
    [UseVisualElements]
    public sealed class VehicleConfigurationDecal
    {
        #region PUBLIC PROPERTIES
        public DecalTarget Target => _target;
        public UniqueId DecalUniqueId => _decalUniqueId;
        #endregion

        #region DTDSERIALIZEFIELD
        [DtdSerializeField, SerializeField]
        private DecalTarget _target;

        [DtdSerializeField, SerializeField, UniqueIdLinker(typeof(VehicleDecal))]
        private UniqueId _decalUniqueId = UniqueId.Invalid;
        #endregion

        #region CONSTRUCTORS
        public VehicleConfigurationDecal(DecalTarget target, UniqueId decalUniqueId)
        {
            _target = target;
            _decalUniqueId = decalUniqueId;
        }
        public VehicleConfigurationDecal() { }
        #endregion
    }
}
