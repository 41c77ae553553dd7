/*
 * Holds the data for one traffic actor build: the build parameters, an id assigned by Initialize,
 * and an optional reusability policy that lets the builder look for a deactivated actor to reuse.
 * It also creates the builder bound to itself.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Actor
{
    public class TrafficActorBuilderRequest : IActorBuildRequest, IDeletable
    {
        //--Required Data to request a Vehicle Instance--
        private TrafficActorBuildParameters _buildParameters;
        public int Id => _id;
        public TrafficActorBuildParameters BuildParameters => _buildParameters;
        private IVehicleActorReusabilityPolicy _reusabilityPolicy;
        public IVehicleActorReusabilityPolicy ReusabilityPolicy => _reusabilityPolicy;
        /// <summary>
        /// Stays -1 until Initialize assigns a real id.
        /// </summary>
        private int _id = -1;
        public string GameObjectName => BuildParameters.Name;

        /// <summary>
        /// Deletes the parameters it owns; the reusability policy reference is kept.
        /// </summary>
        public virtual void Delete()
        {
            if (_buildParameters != null)
            {
                _buildParameters.Delete();
                _buildParameters = null;
            }
        }

        public virtual void Initialize(TrafficActorBuildParameters buildParameters, int id, IVehicleActorReusabilityPolicy reusabilityPolicy = null)
        {
            _buildParameters = buildParameters;
            _id = id;
            _reusabilityPolicy = reusabilityPolicy;
        }

        public TrafficActorBuilder CreateTrafficActorBuilder(TrafficActorFactory parentFactory)
        {
            return new TrafficActorBuilder(this, parentFactory);
        }
    }
}
