/*
 * Connects a touch-device layer to the input manager. When enabled at play time, a subclass
 * subscribes its Setup to the input manager's SetupEvent, either at once or after ManagerLoaded
 * reports the manager. Setup builds the virtual device, then fires the local SetupEvent and drops
 * its subscribers. Disabling unsubscribes from both managers' events and clears any pending
 * subscribers.
 */
using System;

using Drasario.Core.Network;
using Drasario.Common;

using UnityEngine;


namespace Drasario.Core.Inputs
{
	/* @description Abstract class to implement to make a touch device layer to plug in the Input Manager. */
	public abstract class ITouchManager : IGenericManager<ITouchManager>
	{
		private		System.Action		_setupEvent;
		public event System.Action		SetupEvent
		{
			add
			{
				// Removing before adding keeps a handler from being subscribed twice, because
				// removing a handler that is not subscribed does nothing.
				_setupEvent -= value;
				_setupEvent += value;
			}

			remove
			{
				_setupEvent -= value;
			}
		}

		// Helpers.
		public static implicit operator bool(ITouchManager instance) { return instance != null; }


		//-------------- MonoBehaviour Lifecycle --------------


		protected				override void	OnEnable()
		{
			base.OnEnable();

			// In edit mode, enabling the component wires nothing to the input manager.
			if (!Application.isPlaying)
				return;

			if (IInputManager.Instance != null)
				RegisterToInputManagerEvents();
			else
				IInputManager.ManagerLoaded += OnInputManagerAvailable;
		}

		protected				override void	OnDisable()
		{
			IInputManager.ManagerLoaded -= OnInputManagerAvailable;

			if (Application.isPlaying && IInputManager.HasInstance)
				UnregisterToInputManagerEvents();

			Reset();
		}

		//-------------- ITouchManager Public API --------------

		protected virtual void		RegisterToInputManagerEvents()
		{
			IInputManager.Instance.SetupEvent			+= Setup;
		}

		protected virtual void		UnregisterToInputManagerEvents()
		{
			IInputManager.Instance.SetupEvent			-= Setup;
		}

		private void	OnInputManagerAvailable(IInputManager manager)
		{
			IInputManager.ManagerLoaded -= OnInputManagerAvailable;

			RegisterToInputManagerEvents();
		}

		protected virtual void		Reset()
		{
			_setupEvent = null;
		}

		protected virtual void		Setup()
		{
			CreateVirtualDevice();

			TryFireOnSetup();
		}

		protected void				TryFireOnSetup()
		{
			if (_setupEvent != null)
			{
				_setupEvent();
				// Clearing after invoking makes the event one-shot: a handler added before setup
				// runs once and must subscribe again to hear a later setup.
				_setupEvent = null;
			}
		}

		protected abstract void	CreateVirtualDevice();
	}
}
