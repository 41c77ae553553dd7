/*
 * Keeps a pool of AR trigger widgets, registered once with an AR overlay, and binds them to the
 * PartOpener triggers of the vehicle passed to Initialize. Initialize runs the one-time pool
 * setup, finds the vehicle's PartOpener and either calls SetUpARs at once or defers it to the
 * vehicle's InitializationCompleted event. SetUpARs unsubscribes itself, binds one widget per
 * trigger up to the pool size and deactivates the rest. OpenPart then simulates a handle touch and
 * release on every bound widget whose zone contains the main camera.
 */
using Drasario.Game.UI.ARSystem;
using Drasario.Racing.UI.Camera;
using Drasario.Game.Camera;
using System.Collections.Generic;
using Drasario.GCU3.Vehicles.PartsOpener;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public class PartOpenerUIComponent : MonoBehaviour
	{
		#region Fields

		/// <summary>
		/// Pool size: a vehicle with more triggers than this gets widgets only for its first four.
		/// </summary>
		private const int MAX_OPPENABLE_PARTS_AMOUNT = 4;

		private const string PART_TYPE_GROUP_NAME = "PartOpenerTrigger";

		[Header("Navigation")]
		[SerializeField] private CameraGamepadInput _cameraGamepadInput;

		[Header("AR")]
		[SerializeField] private PartOpenerTriggerAR _triggerARPrefab;
		[SerializeField] private GameObject _triggerARsRoot;
		[SerializeField] private AROverlay _arOverlay;

		[SerializeField]
		private float _closePartsDuration = 1.0f;

		/// <summary>
		/// Ensures the pool is created and registered with the overlay only once.
		/// </summary>
		private bool _firstInitializationDone = false;

		/// <summary>
		/// _triggerARs is the whole pool; _currentARs holds only the widgets bound to the current
		/// vehicle and is rebuilt on each SetUpARs, so OpenPart must be called only after SetUpARs
		/// has run.
		/// </summary>
		private List<PartOpenerTriggerAR> _triggerARs = null;
		private List<PartOpenerTriggerAR> _currentARs = null;

		private Drasario.Racing.Actor.VehicleActor.VehicleActor _currentVehicleActor = null;
		private PartOpener _currentPartOpener = null;

		#endregion

		#region Publics

		public CameraGamepadInput GamepadInput => _cameraGamepadInput;
		#endregion

		#region Methods

		#region MonoBehaviour Methods

		private void OnDestroy()
		{
			_currentPartOpener = null;

			if (_triggerARs != null)
			{
				_triggerARs.Clear();
				_triggerARs = null;
			}

			if (_currentARs != null)
			{
				_currentARs.Clear();
				_currentARs = null;
			}

			if (_currentVehicleActor != null)
			{
				_currentVehicleActor.InitializationCompleted -= SetUpARs;

				_currentVehicleActor = null;
			}
		}

		#endregion

		#region Public Methods

		public void CloseAllParts()
		{
			if (_currentPartOpener != null)
			{
				_currentPartOpener.CloseAllParts();
			}
		}

		/// <summary>
		/// A null vehicle returns after the pool setup without touching the widgets. A vehicle
		/// without a PartOpener deactivates all of them.
		/// </summary>
		public void Initialize(Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor)
		{
			if (!_firstInitializationDone)
			{
				FirstInitialize();
			}

			_currentVehicleActor = vehicleActor;
			if (_currentVehicleActor == null)
			{
				return;
			}

			_currentPartOpener = _currentVehicleActor.GetComponent<PartOpener>();
			if (_currentPartOpener != null)
			{
				// The actor reported by the PartOpener replaces the one passed in, so the
				// initialization check and subscription use it.
				_currentVehicleActor = _currentPartOpener.VehicleActor;
			}

			if (_currentPartOpener == null || _currentVehicleActor == null)
			{
				DisableARs();
				return;
			}

			// A not yet initialized vehicle defers binding to its completion event; SetUpARs
			// removes that subscription when it runs.
			if (!_currentVehicleActor.IsInitialized)
			{
				_currentVehicleActor.InitializationCompleted += SetUpARs;
			}
			else
			{
				SetUpARs();
			}

			// Runs in both branches, so in the deferred case the triggers are enabled before the
			// widgets are bound.
			_currentPartOpener.CallEnableTriggers();
		}

		/// <summary>
		/// Every matching widget is triggered, not just the first; returns true if at least one
		/// was.
		/// </summary>
		public bool OpenPart()
		{
			UnityEngine.Camera cameraToCheck = BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera;

			bool willOpenPart = false;

			foreach (PartOpenerTriggerAR currentAR in _currentARs)
			{
				if (currentAR.IsCameraInTriggerARZone(cameraToCheck))
				{
					currentAR.CurrentTrigger.HandleTouched();
					currentAR.CurrentTrigger.CheckForHandleReleased();

					willOpenPart = true;
				}
			}

			return willOpenPart;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Creates the widgets and registers each UI with the overlay under the shared group name,
		/// parented to this component's transform.
		/// </summary>
		private void FirstInitialize()
		{
			if (_triggerARs == null)
			{
				_triggerARs = new List<PartOpenerTriggerAR>();
			}

			PartOpenerTriggerAR trigger = null;
			for (int i = 0; i < MAX_OPPENABLE_PARTS_AMOUNT; i++)
			{
				trigger = GetOrCreateItem(i);

				var overlayElement = _arOverlay.AddARElement(trigger.GetUI(), transform, PART_TYPE_GROUP_NAME);
				trigger.SetOverlayElement(overlayElement);
			}

			_firstInitializationDone = true;
		}

		/// <summary>
		/// An index past the pool's end instantiates a new widget under the root; otherwise the
		/// existing one is reused. Either way it is activated.
		/// </summary>
		private PartOpenerTriggerAR GetOrCreateItem(int index)
		{
			PartOpenerTriggerAR trigger = null;

			if (index >= _triggerARs.Count)
			{
				trigger = Instantiate(_triggerARPrefab, _triggerARsRoot.transform);
				_triggerARs.Add(trigger);
			}
			else
			{
				trigger = _triggerARs[index];
			}

			trigger.gameObject.SetActive(true);

			return trigger;
		}

		/// <summary>
		/// Does nothing when the pool is null or empty.
		/// </summary>
		public void DisableARs()
		{
			if (_triggerARs == null || _triggerARs.Count == 0)
			{
				return;
			}

			foreach (PartOpenerTriggerAR trigger in _triggerARs)
			{
				trigger.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// Unsubscribing first is harmless on a direct call, since removing an absent handler does
		/// nothing. If the PartOpener is not initialized, the widgets are all hidden and
		/// _currentARs stays empty. With two triggers, widgets 0 and 1 are bound and 2 and 3
		/// deactivated.
		/// </summary>
		private void SetUpARs()
		{
			_currentVehicleActor.InitializationCompleted -= SetUpARs;

			_arOverlay.SetCamera(BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera);

			_currentARs = new List<PartOpenerTriggerAR>();
			PartOpenerTriggerAR trigger = null;

			if (!_currentPartOpener.IsInitialized)
			{
				DisableARs();
				return;
			}

			for (int i = 0; i < _triggerARs.Count; i++)
			{
				if (i < _currentPartOpener.Triggers.Count)
				{
					trigger = GetOrCreateItem(i);

					trigger.AssignTrigger(_currentPartOpener.Triggers[i]);

					Transform handleTr =  _currentPartOpener.Triggers[i].transform;
					Vector3 handleOffset = _currentPartOpener.Triggers[i].HandleOffset;
					trigger.SetNewTarget(handleTr, handleOffset);

					_currentARs.Add(trigger);
					Transform handleTransform = trigger.CurrentTrigger.transform;
					trigger.IconFader.SetTargets(handleTransform, trigger.CurrentTrigger.HandlePullDirection);
				}
				else
				{
					_triggerARs[i].gameObject.SetActive(false);
				}
			}

			// The overlay is switched to per-frame updates only after the widgets are bound to
			// their targets.
			_arOverlay.SetAutoUpdateMode(AROverlay.UpdateMode.Update);
		}
		#endregion

		#endregion
	}
}
