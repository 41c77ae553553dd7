/*
 * An empty system group nested in DynamicsUpdateSystemGroup; systems assigned to it update within
 * that group's pass.
 */
using Unity.Entities;
using Unity.Physics.Systems;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using UnityEngine.Scripting;

namespace Drasario.Physics.DOTS
{
	[UpdateInGroup(typeof(DynamicsUpdateSystemGroup))]
	public class ConstrainedDynamicsUpdateSystemGroup : ComponentSystemGroup
	{
		[Preserve]
		public ConstrainedDynamicsUpdateSystemGroup() { }
	}
}
