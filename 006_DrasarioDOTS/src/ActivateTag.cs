using Unity.Entities;

namespace Drasario.DOTS
{
	/// <summary>
	/// Marks an entity as active: systems that carry it in their queries only process entities
	/// that have it (see ECSUtils.ActivateEntity).
	/// </summary>
	public struct ActivateTag : IComponentData
	{
	}
}
