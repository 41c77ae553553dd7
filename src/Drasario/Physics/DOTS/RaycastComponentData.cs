/*
 * Holds one raycast request per entity. PrepareRaycast stores the input and raises NeedRaycast.
 * ApplyRaycastResult stores the hit and clears the flag, much like the collider cast component.
 */
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Physics.DOTS
{
	public struct RaycastComponentData : IComponentData
	{
		private bool        _needRaycast;
		private RaycastHit  _raycastHit;
		private RaycastInput _raycastInput;

		public bool         NeedRaycast => _needRaycast;
		public RaycastHit   RaycastHit => _raycastHit;
		public RaycastInput RaycastInput => _raycastInput;

		public void PrepareRaycast(RaycastInput raycastInput)
		{
			_needRaycast = true;
			_raycastInput = raycastInput;
		}
		
		public void ApplyRaycastResult(RaycastHit raycastHit)
		{
			_raycastHit = raycastHit;
			_needRaycast = false;
		}

		public bool HasValidHit()
		{
			// True only after a result is applied and its entity is not Entity.Null; a cleared
			// component reports false.
			if (_needRaycast == false && _raycastHit.Entity != Entity.Null)
				return true;

			return false;
		}

		public void Clear()
		{
			_needRaycast = false;
			_raycastInput = new RaycastInput();
			_raycastHit = new RaycastHit();
		}
	}
}
