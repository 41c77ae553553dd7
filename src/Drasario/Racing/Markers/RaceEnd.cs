/*
 * Finish marker that, after each base position update in play mode, reports its transform through
 * a static event shared by every RaceEnd.
 */
using UnityEngine;

namespace Drasario.Racing.Markers
{
	public class RaceEnd : IRaceMarker
	{
		public delegate void EndPositionUpdatedEventHandler(Transform endTransform);
		public static event EndPositionUpdatedEventHandler EndPositionUpdated
		{
			// Removing before adding keeps each handler registered at most once.
			add
			{
				_endPositionUpdatedEvent -= value;
				_endPositionUpdatedEvent += value;
			}
			remove
			{
				_endPositionUpdatedEvent -= value;
			}
		}

		protected override void UpdatePosition()
		{
			base.UpdatePosition();

			if (Application.isPlaying && _endPositionUpdatedEvent != null)
				_endPositionUpdatedEvent(transform);
		}

		private static EndPositionUpdatedEventHandler _endPositionUpdatedEvent;
	}
}
