/*
 * A scene singleton that steps the touch, swipe, pinch and accelerometer helpers each Update and
 * relays their callbacks to public events, withholding gestures that start over UI. A touch that
 * begins on a UI raycast hit is flagged by finger id. Tap, double-tap, hold, pinch and swipe are
 * dropped while any finger is flagged. Tap, double-tap, hold and swipe are also dropped while more
 * than one touch is active. The single-touch event follows one tracked finger and is sent Canceled
 * when a second finger joins. Static shortcuts read state through the singleton instance.
 */
using System;
using System.Collections.Generic;

using Drasario.Core.Network;
using Drasario.Common;

using UnityEngine;
using UnityEngine.EventSystems;


namespace Drasario.Core.Inputs
{
	public class TouchDeviceInputManager : IGenericManager<TouchDeviceInputManager>
	{
		// [Common implementation] General mechanism to check every possible custom multi-touch gesture (pinch/swipe/tap/etc.).

		// Touch event.
		public delegate	void	TouchMoveEventDelegate(Vector2 position, Vector2 deltaPosition, TouchPhase phase);
		private	TouchMoveEventDelegate	_touchEvent;
		public event				TouchMoveEventDelegate	TouchEvent
		{
			add
			{
				// Remove-then-add keeps each listener subscribed at most once; every event below
				// uses the same pattern.
				_touchEvent -= value;
				_touchEvent += value;
			}
			
			remove
			{
				_touchEvent -= value;
			}
		}

		// Multi-touch event.
		public delegate	void	MultiTouchEventDelegate(TouchData data);
		private	MultiTouchEventDelegate	_multiTouchEvent;
		public event				MultiTouchEventDelegate	MultiTouchEvent
		{
			add
			{
				_multiTouchEvent -= value;
				_multiTouchEvent += value;
			}

			remove
			{
				_multiTouchEvent -= value;
			}
		}

		// Tap event.
		public delegate	void		TouchPositionEventDelegate(Vector2 position);
		private	TouchPositionEventDelegate	_tapEvent;
		public	event				TouchPositionEventDelegate	TapEvent
		{
			add
			{
				_tapEvent -= value;
				_tapEvent += value;
			}

			remove
			{
				_tapEvent -= value;
			}
		}

		// Double-tap event.
		private	TouchPositionEventDelegate	_doubleTapEvent;
		public	event				TouchPositionEventDelegate	DoubleTapEvent
		{
			add
			{
				_doubleTapEvent -= value;
				_doubleTapEvent += value;
			}

			remove
			{
				_doubleTapEvent -= value;
			}
		}

		// Hold event.
		private	TouchPositionEventDelegate	_holdEvent;
		public	event				TouchPositionEventDelegate	HoldEvent
		{
			add
			{
				_holdEvent -= value;
				_holdEvent += value;
			}
			
			remove
			{
				_holdEvent -= value;
			}
		}

		// Pinch event.
		public delegate	void	PinchEventDelegate(Pinch pinch);
		private	PinchEventDelegate		_pinchedEvent;
		public event				PinchEventDelegate		PinchedEvent
		{
			add
			{
				_pinchedEvent -= value;
				_pinchedEvent += value;
			}
			
			remove
			{
				_pinchedEvent -= value;
			}
		}

		// Swipe event.
		public delegate void		SwipeEventDelegate(Vector2 swipeStartPosition, Vector2 swipeMovement, float swipeDuration, bool swipeOccured);
		private	SwipeEventDelegate		_swipedEvent;
		public event				SwipeEventDelegate		SwipedEvent
		{
			add
			{
				_swipedEvent -= value;
				_swipedEvent += value;
			}
			
			remove
			{
				_swipedEvent -= value;
			}
		}

		// Settings.
		[SerializeField] private Toucher			_toucher;
		[SerializeField] private Swiper				_swiper;
		[SerializeField] private Pincher			_pincher;
		[SerializeField] private Accelerometer		_accelerometer;
		[SerializeField] private VirtualWheelInput	_virtualWheelInput;
		
		public				Toucher				ToucherSettings			{ get { return _toucher; } }
		public				Swiper				SwipeSettings			{ get { return _swiper; } }
		public				Pincher				PinchSettings			{ get { return _pincher; } }
		public				Accelerometer		AccelerometerSettings	{ get { return _accelerometer; } }
		public				VirtualWheelInput	VirtualWheelSettings	{ get { return _virtualWheelInput; } }

		// Generic caches.
		private				System.Collections.Generic.Dictionary<int, bool>			_touchesCatchedByUI		= new System.Collections.Generic.Dictionary<int, bool>();
		
		/// <summary>
		/// Finger that drives the single-touch event, or -1 when none is tracked. OnSingleTouch
		/// sets it, and it returns to -1 when a cancel is sent or the last touch ends.
		/// </summary>
		private				int													_oneTouchFingerId		= -1;

		private				System.Collections.Generic.List<RaycastResult>				_raycastResultsCache	= new System.Collections.Generic.List<RaycastResult>();

		/// <summary>
		/// Real time of the most recent frame in which any helper callback ran. Awake starts it at
		/// the current real time.
		/// </summary>
		private				float												_lastEventTimeInSeconds	= 0.0f;
		public	  			float												LastEventDate
		{
			get { return _lastEventTimeInSeconds; }
		}

		/// <summary>
		/// Update clears this flag before stepping the helpers, and every callback sets it, so it
		/// reflects only the current frame.
		/// </summary>
		private				bool												_eventReceivedWithinFrame			= false;

		/// <summary>
		/// Created on the first UI check and reused afterwards; it is reset before each raycast.
		/// </summary>
		private				PointerEventData									_touchUICastEventData				= null;


		// Pinch
		public static		bool			IsPinching()	{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._pincher.pinch.phase != Pinch.PinchPhase.None; }
		public static		Pinch			GetPinch()		{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._pincher.pinch; }

		// Shortcuts.
		public static		bool			IsTouching(bool ignoreMultiTouch = true)
		{
			// With ignoreMultiTouch true, exactly one touch counts as touching, so two fingers
			// down return false; with false, any touch count above zero returns true.
			return ignoreMultiTouch ?
				   BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchCount() == 1 :
				   BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchCount() > 0;
		}

		public static		Vector2			GetTouchPosition(int index = 0)							{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchPosition(index); }
		public static		TouchPhase		GetTouchPhase(int index = 0)							{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchPhase(index); }
		public static		int				GetTouchFingerId(int index = 0)							{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchFingerId(index); }

		public static		Vector2			GetTouchPositionByFingerId(int fingerId)				{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchPositionByFingerId(fingerId); }
		public static		Vector2			GetTouchDeltaPositionByFingerId(int fingerId)			{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchDeltaPositionByFingerId(fingerId); }
		public static		TouchPhase		GetTouchPhaseByFingerId(int fingerId)					{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchPhaseByFingerId(fingerId); }

		// Helper for accelerometer queries regardless the camera position.
		public static		float			GetDevicePitch()	{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._accelerometer.GetDevicePitch(); }
		public static		float			GetDeviceRoll()		{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._accelerometer.GetDeviceRoll(); }
		public static		float			GetDeviceYaw()		{ return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._accelerometer.GetDeviceYaw(); }

		public static		bool			IsTouchCatchByUI(int index = 0)
		{
			bool	catched	= false;

			int		fingerId	= GetTouchFingerId(index);
			// A finger that was never recorded leaves catched false, so unknown fingers read as
			// not caught.
			BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._touchesCatchedByUI.TryGetValue(fingerId, out catched);

			return catched;
		}


		//-------------- MonoBehaviour Lifecycle --------------


		protected			override void		OnDestroy()
		{
			// Dropping every subscriber releases the references the manager holds to its
			// listeners.
			_touchEvent			= null;
			_multiTouchEvent	= null;
			_tapEvent			= null;
			_doubleTapEvent		= null;
			_holdEvent			= null;
			_pinchedEvent		= null;
			_swipedEvent		= null;

			if (_touchesCatchedByUI != null)
			{
				_touchesCatchedByUI.Clear();
				_touchesCatchedByUI	= null;
			}

			_touchUICastEventData	= null;

			// MANAGER LIFECYCLE.
			IInputManager.ManagerLoaded -= OnInputManagerAvailable;
			if (IInputManager.HasInstance)
				IInputManager.Instance.DeviceAvailabilityChangedEvent	-= _OnDeviceAvailabilityChanged;

			// DEVICE DATAS.
			if (_toucher != null)
			{
				_toucher.Delete();
				_toucher = null;
			}

			base.OnDestroy();
		}

		protected override void Awake()
		{
			base.Awake();

			_touchesCatchedByUI.Clear();
			_oneTouchFingerId				= -1;

			// Awake wires the helper callbacks before any Update steps the helpers.
			_RegisterInputCallbacks();
			_accelerometer.Init();

			_lastEventTimeInSeconds			= DrasarioTime.RealtimeSinceStartup;

			// If the input manager already exists, registration happens now; otherwise
			// ManagerLoaded triggers it once, and that handler unsubscribes itself.
			if (IInputManager.Instance != null)
				RegisterToInputManager();
			else
				IInputManager.ManagerLoaded += OnInputManagerAvailable;

			// For testing on device, don't sleep please !
			Screen.sleepTimeout				= SleepTimeout.NeverSleep;
		}

		private	void		OnInputManagerAvailable(IInputManager manager)
		{
			IInputManager.ManagerLoaded -= OnInputManagerAvailable;

			RegisterToInputManager();
		}

		private	void		RegisterToInputManager()
		{
			// MANAGER LIFECYCLE.
			IInputManager.Instance.DeviceAvailabilityChangedEvent	+= _OnDeviceAvailabilityChanged;
			// A main device that is already present goes through the same handler as a change
			// reported later by the event.
			if (IInputManager.Instance.HasMainDevice)
				_OnDeviceAvailabilityChanged(true);
		}

		private void Update()
		{
			// The flag is cleared before the helpers run, because their callbacks set it during
			// their own updates.
			_eventReceivedWithinFrame = false;

			_toucher.Update();
			_swiper.Update();
			_pincher.Update();
			_accelerometer.Update();

			// Frames without callbacks leave the timestamp alone, so LastEventDate gives the last
			// frame that had input.
			if (_eventReceivedWithinFrame)
				_lastEventTimeInSeconds = DrasarioTime.RealtimeSinceStartup;
		}

		//-------------- TouchInputManager Internal API --------------


		private void	_RegisterInputCallbacks()
		{
			_toucher.		SetTouchCallback(OnTouch);
			_toucher.		SetTapCallback(OnTap);
			_toucher.		SetDoubleTapCallback(OnDoubleTap);
			_toucher.		SetHoldCallback(OnHold);
			_pincher.		SetPinchCallback(OnPinch);
			_swiper.		SetSwipeCallback(OnSwipe);
		}

		private void	_UnregisterInputCallbacks()
		{
			_toucher.		SetTouchCallback(null);
			_toucher.		SetTapCallback(null);
			_toucher.		SetDoubleTapCallback(null);
			_toucher.		SetHoldCallback(null);
			_pincher.		SetPinchCallback(null);
			_swiper.		SetSwipeCallback(null);
		}

		private int		GetTouchCount()
		{
			return BaseSceneSingleton<TouchDeviceInputManager, SingletonNotAutoCreatable>.Instance._toucher.GetTouchCount();
		}

		private void	OnSingleTouch(Vector2 touchPosition, Vector2 touchDeltaPosition , TouchPhase phase, int fingerId)
		{
			// When no finger is tracked and the phase counts as held, the phase becomes Began, so
			// listeners always see a start. For example, after a cancel passes -1, the remaining
			// finger resumes as Began. Passing -1 as fingerId clears the tracking.
			_eventReceivedWithinFrame = true;

			// This is a drag in fact, not a touch. =|.
			if (_oneTouchFingerId == -1 && InputExtensions.IsHeld(phase))
				phase		= TouchPhase.Began;

			_oneTouchFingerId		= fingerId;

			if (_touchEvent != null)
				_touchEvent(touchPosition, touchDeltaPosition, phase);
		}

		private void	OnTouch(TouchData data)
		{
			_eventReceivedWithinFrame = true;

			// First, check if this touch event is catched by UI.
			if (data.Phase == TouchPhase.Began)
			{
				// The UI raycast runs only at Began, and its result stays attached to that finger
				// until its touch is over.
				_touchesCatchedByUI[data.FingerId] = IsTouchCaughtByUI(data);

				// A touch that begins over UI returns here and skips the cleanup below. Its later
				// phases arrive already flagged, so they send no events, and the cleanup runs when
				// the touch is over.
				if (_touchesCatchedByUI[data.FingerId])
					return;
			}
			// Panic mode, somehow we missed the touch start (can happen sometimes if using touch with a mouse).
			else if (!_touchesCatchedByUI.ContainsKey(data.FingerId))
			{
				// A finger with no recorded Began is treated as caught, so all its events are
				// withheld until it ends.
				_touchesCatchedByUI[data.FingerId] = true;

				Debug.LogWarning("TouchDeviceInputManager : OnTouch : _UICatchTouches does not contain finger " + data.FingerId + ". Phase = " + data.Phase);
			}

			// The multi-touch event receives every touch that is not caught. With exactly one
			// touch, that touch also drives the single-touch event. With two or more, a tracked
			// finger is sent once as Canceled at its last position with finger id -1, which stops
			// the tracking.
			if (!_touchesCatchedByUI[data.FingerId])
			{
				// Then perform analysis on multitouch.
				if (_multiTouchEvent != null)
					_multiTouchEvent(data);

				// Then on single touch output.
				if (GetTouchCount() == 1)
					OnSingleTouch(data.Position, data.DeltaPosition, data.Phase, data.FingerId);
				else if (_oneTouchFingerId != -1)
					OnSingleTouch(GetTouchPositionByFingerId(_oneTouchFingerId), GetTouchDeltaPositionByFingerId(_oneTouchFingerId), TouchPhase.Canceled, -1);
			}

			// Whatever needs clean up.
			if (InputExtensions.IsOver(data.Phase))
			{
				// Finished fingers are set to false rather than removed, so their keys stay in the
				// dictionary but no longer block gestures.
				_touchesCatchedByUI[data.FingerId] = false;

				// Tracking is reset only when no touch remains; a finger lifting while another
				// stays down keeps the current id.
				if (GetTouchCount() == 0)
					_oneTouchFingerId					= -1;
			}
		}

		private bool	IsTouchCaughtByUI(TouchData data)
		{
			// If no event system in scene, no check.
			if (EventSystem.current == null)
				return false;

			// Init if needed.
			if (_touchUICastEventData == null)
				_touchUICastEventData	= new PointerEventData(EventSystem.current);

			// Reset pointer event and setup up raycasting.
			_touchUICastEventData.Reset();
			// Raycasts the touch's screen position through the current EventSystem; any hit at all
			// counts as caught.
			_touchUICastEventData.position				= data.Position;

			// Clear then perform raycast in touch position direction.
			_raycastResultsCache.Clear();
			EventSystem.current.RaycastAll(_touchUICastEventData, _raycastResultsCache);

			// Check potential clicked widget count then clears cache.
			int count = _raycastResultsCache.Count;

			// The results are cleared once counted, so the cache holds no hits between calls.
			_raycastResultsCache.Clear();

			// Return true is something catched by UI.
			return count > 0;
		}

		private void	OnTap(Vector2 tapPosition)
		{
			// The frame counts as active even when the tap is then dropped. A single finger
			// resting on UI blocks taps from every other finger.
			_eventReceivedWithinFrame = true;

			// Ignore any tap event if UI is catching or if multi touch.
			if (_touchesCatchedByUI.ContainsValue(true) ||
				GetTouchCount() > 1)
				return;

			if (_tapEvent != null)
				_tapEvent(tapPosition);
		}

		private void	OnDoubleTap(Vector2 tapPosition)
		{
			_eventReceivedWithinFrame = true;

			// Ignore any double tap event if UI is catching or if multi touch.
			if (_touchesCatchedByUI.ContainsValue(true) ||
				GetTouchCount() > 1)
				return;

			if (_doubleTapEvent != null)
				_doubleTapEvent(tapPosition);
		}

		private void	OnHold(Vector2 holdPosition)
		{
			_eventReceivedWithinFrame = true;

			// Ignore any hold event if UI is catching or if multi touch.
			if (_touchesCatchedByUI.ContainsValue(true) ||
				GetTouchCount() > 1)
				return;

			if (_holdEvent != null)
				_holdEvent(holdPosition);
		}

		private void	OnPinch(Pinch pinch)
		{
			// Pinch is checked against UI flags only, not touch count, since a pinch needs two
			// fingers.
			_eventReceivedWithinFrame = true;

			// Ignore any pinch event if UI is catching.
			if (_touchesCatchedByUI.ContainsValue(true))
				return;

			if (_pinchedEvent != null)
				_pinchedEvent(pinch);
		}

		private void	OnSwipe(Vector2 swipeStartPosition, Vector2 swipeMovement, float swipeDuration, bool swipeOccured)
		{
			_eventReceivedWithinFrame = true;

			// Ignore any swipe event if UI is catching or if multi touch.
			if (_touchesCatchedByUI.ContainsValue(true) ||
				GetTouchCount() > 1)
				return;

			if (_swipedEvent != null)
				_swipedEvent(swipeStartPosition, swipeMovement, swipeDuration, swipeOccured);
		}

		private void	_OnDeviceAvailabilityChanged(bool hasDevice)
		{}
	}
} // namespace Drasario.Core.Inputs
