/*
 * ECS component holding an AI entity's throttle-revving state: two float2 ranges, the current push
 * duration and wait delay, two elapsed-time counters and an enable flag. The constructor keeps
 * only the ranges and zeroes everything else, so revving starts disabled until
 * EnableRevvComponentsJob sets enable.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS
{
	public struct AiRevvComponentData : IComponentData
	{
		public AiRevvComponentData(float2 throttlePushDurationRange, float2 throttlePushDelayRange)
		{
			this.throttlePushDurationRange = throttlePushDurationRange;
			this.throttlePushDelayRange = throttlePushDelayRange;
			throttlePushDuration = 0;
			throttleWaitDelay = 0;
			timeSinceLastThrottlePush = 0;
			timeSinceLastThrottleWait = 0;
			enable = false;
		}

		public float timeSinceLastThrottlePush;
		public float timeSinceLastThrottleWait;

		public float2 throttlePushDurationRange;    
		public float2 throttlePushDelayRange;

		public float throttlePushDuration;
		public float throttleWaitDelay;

		public bool enable;
	}
}
