/*
 * Turns left mouse button input into swipe notifications for a Swiper. The factory builds the
 * mouse-based sampler and binds it to the given swiper. Each Sample call reports a press as a
 * start and a release as an end; while the button is held it reports the per-frame movement.
 * Frames whose movement is below the swiper's minimal speed add to a counter that each new start
 * resets.
 */
using Drasario.Core.Network;
using Drasario.Common;

using UnityEngine;


namespace Drasario.Core.Inputs
{
	public abstract class ISwiperSampler
	{
		public static float		_lowSpeedMaxToleranceTime	= 0.3f;

		protected Swiper		_selfSwiper				= null;

		public float			_lowSpeedToleranceCounter	= 0.0f;


		public static ISwiperSampler	InstantiateSpecializedSampler(Swiper selfSwiper)
		{
			// The mouse-driven sampler is created whatever the platform, as no other choice is
			// made here.
			ISwiperSampler	sampler = new SwiperSampler_Windows();

			if (sampler != null)
				sampler._selfSwiper = selfSwiper;

			return sampler;
		}

		public abstract void	Sample();

		protected void PotentialSwipeStarted(Vector2 position)
		{
			_lowSpeedToleranceCounter = 0.0f;

			_selfSwiper.PotentialSwipeStarted(position);
		}

		protected void PotentialSwipeMoved(Vector2 velocity)
		{
			// The movement passed in is a per-frame screen distance, not divided by time; e.g.
			// three slow frames of 0.016 s each raise the counter to 0.048.
			if (velocity.magnitude < _selfSwiper.MinimalSpeed)
				_lowSpeedToleranceCounter += Time.deltaTime;
		}

		protected void PotentialSwipeEnded(Vector2 position)
		{
			_selfSwiper.PotentialSwipeEnded(position);
		}

		protected void PotentialSwipeAbort()
		{
			_selfSwiper.PotentialSwipeAbort();
		}
	}


	public class SwiperSampler_Windows : ISwiperSampler
	{
		private	Vector2	_mousePosition	= Vector2.zero;

		
		public sealed override void	Sample()
		{
			if (Input.GetMouseButtonDown(0))
			{
				_mousePosition = Input.mousePosition;

				PotentialSwipeStarted(_mousePosition);
			}
			else if (Input.GetMouseButtonUp(0))
				PotentialSwipeEnded(_mousePosition);
			else if (Input.GetMouseButton(0))
			{
				Vector2	currentPosition	= new Vector2(Input.mousePosition.x, Input.mousePosition.y);
				Vector2	movement		= currentPosition - _mousePosition;

				_mousePosition = currentPosition;

				PotentialSwipeMoved(movement);
			}
		}
	}
} // namespace Drasario.Core.Inputs
