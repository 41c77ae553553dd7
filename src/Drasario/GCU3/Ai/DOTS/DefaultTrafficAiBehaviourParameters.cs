using Drasario.Ai.DOTS;
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
	/// <summary>
	/// Creation parameters for a traffic car, carrying the lane-following settings ids built by
	/// TrafficAiManager.
	/// </summary>
	public class DefaultTrafficAiBehaviourParameters : IAiCreationParameters, ITrafficIAiBehaviourCreationParametersProvider
	{
		// Members
		private TrafficAiCreationParameters _trafficAiCreationParameters;		
		
		// Properties
		public TrafficAiCreationParameters TrafficAiCreationParameters => _trafficAiCreationParameters;

		/// <summary>
		/// The same entity is passed as both dynamics and AI entity, so the traffic AI components
		/// land on the car's own dynamics entity.
		/// </summary>
		public DefaultTrafficAiBehaviourParameters(Entity dynamicsEntity, TrafficAiCreationParameters trafficAiCreationParameters)
			: base(dynamicsEntity, dynamicsEntity)  // For advance use case Dynamics entity may not be the same as aiEntity
		{
			_trafficAiCreationParameters = trafficAiCreationParameters;
		}

		public override void Dispose()
		{
			// Nothing to do
		}
	}
}
