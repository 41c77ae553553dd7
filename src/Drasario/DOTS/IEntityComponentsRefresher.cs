/*
 * Contract for refreshing one entity's components through an EntityManager.
 */
using Unity.Entities;
using UnityEngine;

namespace Drasario.DOTS
{
	public interface IEntityComponentsRefresher
	{
		void RefreshComponents(EntityManager entityManager, Entity entity);
	}
}
