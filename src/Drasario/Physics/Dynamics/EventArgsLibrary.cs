/*
 * A validity contract for event args, and byte-sized Enter/Stay/Exit state enums for overlap and
 * colliding events.
 */
using Drasario.Physics.Collider;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
	public interface IEventArgs
	{
		bool IsValid { get; }
	}
}

namespace Drasario.Physics.DOTS
{
	public enum EventOverlapState : byte
	{
		Enter = 0,
		Stay = 1,
		Exit = 2
	}
	public enum EventCollidingState : byte
	{
		Enter = 0,
		Stay = 1,
		Exit = 2
	}

}
