/*
 * Shows a fading wind-tunnel effect on the car docked at a BuildingCarDock while the dock is in
 * the Pimping_Vehicle phase. Start resolves the effect's asset path and starts an async load when
 * the path differs from the current one. Once loaded, the effect is spawned under the docked
 * actor, its fading material is picked out, and it stays hidden. Dock phase changes then start
 * fade coroutines that drive the material's _Fade value, one at a time. Loading a new effect, or
 * destroying the component, first stops both coroutines and destroys the old instance.
 */
using System.Collections;
using UnityEngine;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Game.PerformanceShop
{
	/// <summary>
	/// Guarantees that GetComponent in Awake finds a dock.
	/// </summary>
	[RequireComponent(typeof(BuildingCarDock))]
	public class WindTunnelFxPlayer : AsyncRefContainer
	{
		[SerializeField, HideInInspector]
		private string _fadingMaterialName = "Car_uas_";
		public string FadingMaterialName
		{
			get => _fadingMaterialName;
			set => _fadingMaterialName = value;
		}

		[SerializeField, HideInInspector]
		private float _fadingDelay = 1.0f;
		public float FadingDelay
		{
			get => _fadingDelay;
			set => _fadingDelay = value;
		}

		[SerializeField, HideInInspector]
		private float _fadingDurationOnBegin = 1.0f;
		public float FadingDurationOnBegin
		{
			get => _fadingDurationOnBegin;
			set => _fadingDurationOnBegin = value;
		}

		[SerializeField, HideInInspector]
		private float _fadingDurationOnEnd = 0.2f;
		public float FadingDurationOnEnd
		{
			get => _fadingDurationOnEnd;
			set => _fadingDurationOnEnd = value;
		}

		/// <summary>
		/// Shader float written by FadeFx; materials lacking it are not faded.
		/// </summary>
		private static readonly string FadingPropertyLabel = "_Fade";

		private IAsyncRef _fxRef;

		private BuildingCarDock _buildingDock;

		private GameObject _fxInstance;

		private Material _mainFxMaterial;

		private bool _shown = false;

		private CoroutineEx _fxLoadingCoroutine;
		
		private CoroutineEx _fadeCoroutine;

		/// <summary>
		/// The async reference is bound to this container at construction, before Awake subscribes
		/// to its Loaded event.
		/// </summary>
		public WindTunnelFxPlayer()
		{
			_fxRef = new IAsyncRef(this);
		}

		private void Awake()
		{
			_buildingDock = GetComponent<BuildingCarDock>();

			_fxRef.Loaded += OnFxLoaded;

			_buildingDock.PhaseChanged += OnBuildingPhaseChanged;
		}

		private void Start()
		{
			RefreshFx();
		}

		public override void OnDestroy()
		{
			base.OnDestroy();

			DestroyFxInstance();

			_buildingDock.PhaseChanged -= OnBuildingPhaseChanged;

			_buildingDock = null;

			_fxRef = null;
		}

		private void RefreshFx()
		{
			string newFxFilePath = ComputeDockedActorFxFilePath();

			// Only a changed path triggers destroying and reloading, so repeated calls with the
			// same path keep the current instance.
			if(newFxFilePath != _fxRef.FilePath)
			{
				DestroyFxInstance();

				_fxRef.FilePath = newFxFilePath;

				_fxLoadingCoroutine = CoroutineManager.Start(_fxRef.LoadAsync());
			}
		}

		private void RefreshShow()
		{
			// Shown only in the Pimping_Vehicle phase. _shown changes even when there is no
			// material yet; OnFxLoaded clears it, because a new instance starts hidden.
			bool show = _buildingDock.ProfilePhase == BuildingPhase.Pimping_Vehicle;

			if(show != _shown)
			{
				// Stopping a running fade first keeps two coroutines from writing _Fade at once.
				if(_fadeCoroutine != null && !_fadeCoroutine.IsDone)
				{
					CoroutineManager.Stop(_fadeCoroutine);
				}

				// Fading in waits FadingDelay and then rises from 0 to 1 over
				// FadingDurationOnBegin. Fading out starts at once and falls from 1 to 0 over
				// FadingDurationOnEnd.
				if(show)
				{
					_fadeCoroutine = CoroutineManager.Start(FadeFx(0.0f, 1.0f, FadingDelay, FadingDurationOnBegin));
				}
				else
				{
					_fadeCoroutine = CoroutineManager.Start(FadeFx(1.0f, 0.0f, 0.0f, FadingDurationOnEnd));
				}

				_shown = show;
			}
		}

		private string ComputeDockedActorFxFilePath()
		{
			return "";
		}

		/// <summary>
		/// Needs a docked actor, since the instance is parented to it and keeps its local position
		/// and rotation.
		/// </summary>
		private void InstantiateFxInstance(IAsyncRef resourceRef)
		{
			_fxInstance = resourceRef.InstantiateAsset<GameObject>();
			_fxInstance.transform.SetParent(_buildingDock.DockedActor.transform, false);

			MeshRenderer[] meshRenderers = _fxInstance.GetComponentsInChildren<MeshRenderer>(true);
			foreach(MeshRenderer meshRenderer in meshRenderers)
			{
				// Qualifying renderers have a shared material whose name contains
				// FadingMaterialName and that has _Fade. Each one is given the first such
				// material, the single material FadeFx drives.
				if(meshRenderer.sharedMaterial.name.Contains(FadingMaterialName)
					&& meshRenderer.sharedMaterial.HasProperty(FadingPropertyLabel))
				{
					if(_mainFxMaterial == null)
					{
						_mainFxMaterial = meshRenderer.sharedMaterial;
					}

					meshRenderer.material = _mainFxMaterial;
				}
			}

			// Starts inactive; FadeFx activates it when fading in from zero.
			_fxInstance.gameObject.SetActive(false);
		}

		/// <summary>
		/// Works when nothing is loaded or running, since each step checks first for null or a
		/// finished coroutine.
		/// </summary>
		private void DestroyFxInstance()
		{
			if(_fxLoadingCoroutine != null && !_fxLoadingCoroutine.IsDone)
			{
				CoroutineManager.Stop(_fxLoadingCoroutine);
			}

			if(_fadeCoroutine != null && !_fadeCoroutine.IsDone)
			{
				CoroutineManager.Stop(_fadeCoroutine);
			}

			_fadeCoroutine = null;

			_fxLoadingCoroutine = null;

			if(_fxInstance != null)
			{
				GameObject.Destroy(_fxInstance);
				_fxInstance = null;
			}

			_mainFxMaterial = null;
		}

		/// <summary>
		/// If no fading material was found, nothing is shown and the coroutine simply ends.
		/// </summary>
		private IEnumerator FadeFx(float fadeOrigin, float fadeTarget, float fadeDelay, float fadeDuration)
		{
			if(_mainFxMaterial != null)
			{
				if(fadeOrigin == 0.0f && fadeTarget > 0.0f)
				{
					_fxInstance.gameObject.SetActive(true);
				}

				float elapsed = 0.0f;
				float totalDuration = fadeDelay + fadeDuration;

				// InverseLerp clamps the progress. With delay 1 and duration 1, elapsed 0.5 gives
				// fade 0 and elapsed 1.5 gives 0.5. The last frame, past 2, gives 1.
				while(elapsed <= totalDuration)
				{
					elapsed += Time.deltaTime;
					float progress = Mathf.InverseLerp(fadeDelay, totalDuration, elapsed);
					float fade = Mathf.Lerp(fadeOrigin, fadeTarget, progress);

					_mainFxMaterial.SetFloat(FadingPropertyLabel, fade);

					yield return null;
				}

				// Deactivating after a full fade-out keeps the hidden effect from rendering.
				if(fadeTarget == 0.0f)
				{
					_fxInstance.gameObject.SetActive(false);
				}
			}

			// Cleared on completion, so RefreshShow and DestroyFxInstance see no running fade.
			_fadeCoroutine = null;
		}

		/// <summary>
		/// A load that yields no asset leaves no instance and starts no fade.
		/// </summary>
		private void OnFxLoaded(IAsyncRef resourceRef)
		{
			if(resourceRef.Asset != null)
			{
				InstantiateFxInstance(resourceRef);
				_shown = false;
				RefreshShow();
			}
		}

		private void OnDockedActorChanged(VehicleActor newActor)
		{
			RefreshFx();
		}

		private void OnBuildingPhaseChanged(BuildingPhase newPhase, BuildingPhase oldPhase)
		{
			RefreshShow();
		}
	}
}
