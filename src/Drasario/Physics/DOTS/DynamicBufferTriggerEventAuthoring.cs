using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Physics.DOTS
{
	/// <summary>
	/// This is used for adding DynamicBuffer<StatefulTriggerEvent> to an entity from an authoring MonoBehaviour.
	/// </summary>
	public class DynamicBufferTriggerEventAuthoring : MonoBehaviour
	{
		public class DynamicBufferTriggerEventAuthoringBaker : Baker<DynamicBufferTriggerEventAuthoring>
		{
			public override void Bake(DynamicBufferTriggerEventAuthoring dynamicBufferTriggerEventAuthoring)
			{
				// Only the buffer is added, with no ActivateTag, so the conversion system's query
				// does not include this entity.
				AddBuffer<StatefulTriggerEvent>(GetEntity(TransformUsageFlags.Dynamic));
			}
		}
	}
}
