/*
 * Holds one collider cast request per entity. PrepareColliderCast stores the input and raises
 * NeedColliderCast, so code polling that flag can run the cast. ApplyColliderCastResult then
 * stores the hit and lowers the flag.
 */
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Physics.DOTS
{
	public struct ColliderCastComponentData : IComponentData
	{
		private bool                _needColliderCast;
		private ColliderCastHit     _colliderCastHit;
		private ColliderCastInput   _colliderCastInput;

		public bool                 NeedColliderCast => _needColliderCast;
		public ColliderCastHit      ColliderCastHit => _colliderCastHit;
		public ColliderCastInput    ColliderCastInput => _colliderCastInput;

		public void PrepareColliderCast(ColliderCastInput colliderCastInput)
		{
			_needColliderCast = true;
			_colliderCastInput = colliderCastInput;
		}
		
		public void ApplyColliderCastResult(ColliderCastHit colliderCastHit)
		{
			_colliderCastHit = colliderCastHit;
			_needColliderCast = false;
		}
		
		public bool HasValidHit()
		{
			// A hit counts only once the request is answered and names a real entity; the default
			// hit left by Clear holds Entity.Null and reports false.
			if (_needColliderCast == false && _colliderCastHit.Entity != Entity.Null)
				return true;

			return false;
		}
		
		public void Clear()
		{
			_needColliderCast = false;
			_colliderCastInput = new ColliderCastInput();
			_colliderCastHit = new ColliderCastHit();
		}
	}
}
