using Drasario.Common.BitArrayWithNamedBits;
using Unity.Entities;
using UnityEngine;
using Drasario.DOTS;
using Unity.Transforms;

namespace Drasario.Physics.DOTS
{
	[DisallowMultipleComponent]
	public class TriggerAuthoring : MonoBehaviour, IConvertGameObjectToEntity
	{
		public class TriggerAuthoringBaker : Baker<TriggerAuthoring>
		{
			public override void Bake(TriggerAuthoring triggerAuthoring)
			{
				var entity = GetEntity(TransformUsageFlags.Dynamic);
				AddBuffer<StatefulTriggerEvent>(entity);
				// ActivateTag and the buffer together put the entity in the conversion system's
				// query, so its buffer is cleared each update.
				AddComponent<ActivateTag>(entity);

				// Kept so that OnDestroy can unregister the same entity from the manager.
				triggerAuthoring._triggerEntity = entity;
				TriggerEventManager.Instance.RegisterTriggerEntity(entity, triggerAuthoring);
			}
		}

		[SerializeField]
		private NamedBitArray<TriggerTagNames> _triggerTags;
		public NamedBitArray<TriggerTagNames> TriggerTags => _triggerTags;

		private Entity _triggerEntity;

		private void OnDestroy()
		{
			// Note: This cannot be done in Caretaker destroy method due to dataflow of the OnDestroy message
			//		which causes the caretaker to auto-create a manager if one didn't already exist
			if (TriggerEventManager.HasInstance)
			{
				TriggerEventManager.Instance.UnregisterTriggerEntity(_triggerEntity);
			}
			_triggerEntity = Entity.Null;
		}

		public void Convert(Entity entity, EntityManager dstManager)
		{
			// This does the same setup as the baker, for the conversion path.
			_triggerEntity = entity;

			dstManager.AddBuffer<StatefulTriggerEvent>(_triggerEntity);
			dstManager.AddComponent<ActivateTag>(_triggerEntity);

			TriggerEventManager.Instance.RegisterTriggerEntity(_triggerEntity, this);
		}
	}
}
