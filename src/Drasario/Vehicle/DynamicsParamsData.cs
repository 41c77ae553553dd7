/*
 * Holds one level's mass, inertia-tensor size and top speed in km/h, stored in obscured serialized
 * wrappers and read back as plain floats and vectors. A ParamsDataContainer keeps a list of these
 * by Level and blends neighbouring entries. The type has no native data, so its dispose,
 * post-deserialize and curve hooks do nothing.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Drasario.DOTS;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    [Serializable]
    public class DynamicsParamsData : IParamsData<DynamicsParamsData>
    {
        #region declarations
        
        [DtdSerializeField]
        private DtdObscuredFloat _mass = 1000.0f;
        public float Mass => _mass;
        
        [DtdSerializeField]
        private DtdObscuredVector3 _inertiaTensorSize = new Vector3(1.0f, 1.0f, 1.0f);
        public Vector3 InertiaTensorSize => _inertiaTensorSize;

        [DtdSerializeField]
        private DtdObscuredFloat _maxVelocityInKmph = 45.0f * 10.0f;
        public float MaxVelocityInKmph => _maxVelocityInKmph;

        #endregion
        
        //=============================================

        public DynamicsParamsData(){}

        ~DynamicsParamsData()
        {
            // Dispose is empty here, so finalization releases nothing for this type.
            Dispose();
        }

        #region interface impl

        /// override
        public override void Clone(DynamicsParamsData paramsData)
        {
            base.Clone(paramsData);
            _mass = paramsData._mass;
            _inertiaTensorSize = paramsData._inertiaTensorSize;
            _maxVelocityInKmph = paramsData._maxVelocityInKmph;
        }
        
        /// override
        public override void Dispose()
        {

        }
        
        /// override
        public override void OnPostDeserialize()
        {
            
        }

        /// override
        public override void CreateNativeCurves()
        {
            
        }
        
        #endregion
    }
}
