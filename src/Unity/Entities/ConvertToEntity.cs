using Unity.Entities;
using UnityEngine;
using Unity.Transforms;

namespace Unity.Entities
{
	[DisallowMultipleComponent]
	public class ConvertToEntity : MonoBehaviour
	{
		// This component creates an entity for its game object. It then iterates through
		// all other components that implement `IConvertGameObjectToEntity` calling their `Convert` methods.
		// This is very similar to the structure of a baker.

		Entity _entityCreated;
		public Entity Entity { get { return _entityCreated; } }

		void Awake()
		{
			// Stagger start up operations to ensure all other objects are created.
			if(World.DefaultGameObjectInjectionWorld != null)
			{
				EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

				// The entity is made in Awake so that other components can read Entity during
				// their own Start, which runs after every Awake.
				_entityCreated = entityManager.CreateEntity();

                // Entity names are stored in a 64-byte fixed string, so longer names are cut here;
                // this also renames the game object, and counts characters, not UTF-8 bytes.
                if (name.Length > Unity.Collections.FixedString64Bytes.UTF8MaxLengthInBytes)
                {
                    name = name.Substring(0, Unity.Collections.FixedString64Bytes.UTF8MaxLengthInBytes);
                }

                entityManager.SetName(_entityCreated, name);
                entityManager.AddComponent<Drasario.DOTS.ActivateTag>(_entityCreated);
            }
			else
            {
				Drasario.Common.IDrasarioLogger.LogWarning<Drasario.DOTS.DOTSRuntimeTags>($"ConvertToEntity failed because there is no DefaultGameObjectInjectionWorld", this);
            }
		}

		/// <summary>
		/// Conversion runs in Start, not Awake, so the other components on this object have
		/// finished their own Awake before Convert is called on them.
		/// </summary>
		private void Start()
        {
            if (World.DefaultGameObjectInjectionWorld != null)
			{
				EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

				Component[] components = transform.GetComponents<Component>();
				foreach(Component component in components)
                {
					// Skip over self.
					if(component != this)
                    {
						// Forward to convert the other components
						if (component is IConvertGameObjectToEntity convertible)
						{
							// If Awake found no world, _entityCreated is still Entity.Null here
							// and is passed as it stands.
							convertible.Convert(_entityCreated, entityManager);
						}
					}
				}

				// Transform data is added after the other conversions, so a converter that already
				// added LocalToWorld or LocalTransform gets an error here.
				entityManager.AddComponentData(_entityCreated, new LocalToWorld() { Value = transform.localToWorldMatrix });
				LocalTransform localTransform = new LocalTransform()
				{
					Position = transform.position,
					Rotation = transform.rotation,
					Scale = transform.lossyScale.x
                };
				entityManager.AddComponentData(_entityCreated, localTransform);
			}
			else
            {
				Drasario.Common.IDrasarioLogger.LogWarning<Drasario.DOTS.DOTSRuntimeTags>($"ConvertToEntity failed because there is no DefaultGameObjectInjectionWorld", this);
            }
		}

		void OnDestroy()
		{
			// Destroy the corresponding entity to this GameObject.
			World currentWorldToDestroyEntityIn = World.DefaultGameObjectInjectionWorld;
			// Entity.Null marks an entity never made or already destroyed, so a second call does
			// nothing.
			if(currentWorldToDestroyEntityIn != null && _entityCreated != Entity.Null)
            {
				currentWorldToDestroyEntityIn.EntityManager.DestroyEntity(_entityCreated);
				_entityCreated = Entity.Null;
            }
		}
	}
}
