/*
 * Abstract build request that pairs build parameters with an integer id and an optional
 * reusability policy. Subclasses turn it into a builder through a given factory. Initialize has to
 * run before use. Deleting the request also deletes the parameters it holds, so the request owns
 * them.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public abstract class IVehicleActorBuildRequest : IActorBuildRequest, IDeletable
    {
        private IVehicleActorBuildParameters _buildParameters;
        private IVehicleActorReusabilityPolicy _reusabilityPolicy;

        public int Id => _id;
        public IVehicleActorBuildParameters BuildParameters => _buildParameters;
        public IVehicleActorReusabilityPolicy ReusabilityPolicy => _reusabilityPolicy;

        public virtual void Delete() 
        {
            if (_buildParameters != null)
            {
                _buildParameters.Delete();
                _buildParameters = null;
            }
        }

        public virtual void Initialize(IVehicleActorBuildParameters buildParameters, int id, IVehicleActorReusabilityPolicy reusabilityPolicy = null)
        {
            _buildParameters = buildParameters;
            _id = id;
            _reusabilityPolicy = reusabilityPolicy;
        }

        public abstract IVehicleActorBuilder CreateVehicleActorBuilder(IVehicleActorFactory factory);
        #region Private fields
        /// <summary>
        /// Stays -1 until Initialize assigns an id, which marks a request that was never
        /// initialized.
        /// </summary>
        private int _id = -1;
        #endregion
    }
}
