/*
 * Manages one part's animator controller: its asset id is registered with the parts resources
 * handler for loading, and once the controller is loaded it is attached to an Animator on the
 * part's target transform and the transforms it animates are recorded in the shared update
 * context. SetPartAnimationAssetId must run before InstantiateAnimator, which reads the stored id;
 * Delete destroys the Animator only when this instance added it.
 */
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Quality;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
	public class VehicleActorPartAnimation : IDeletable
	{
		//======================================================================
		// Class Variables
		//======================================================================
		private VehiclePartTypeAnimation _partTypeAnimation;
		private Animator _animator;
		/// <summary>
		/// True only when InstantiateAnimator created the Animator, so Delete never destroys a
		/// component that was already on the hierarchy.
		/// </summary>
		private bool _animatorAdded = false;
		private VehicleActorPartsResourcesHandler _resourcesHandler;
		
		//======================================================================
		// Public Getters / Setters
		//======================================================================

		public Animator Animator { get { return _animator; } }
		public VehiclePartTypeAnimation PartTypeAnimation { get { return _partTypeAnimation; } }

		//======================================================================
		// Public Methods
		//======================================================================

		private string _assetId = string.Empty;

		public VehicleActorPartAnimation(VehicleActorPartsResourcesHandler partsResourceHandler)
		{
			this._resourcesHandler = partsResourceHandler;
		}

		public void Delete()
		{
			this._partTypeAnimation = null;

			if (this._animator != null)
			{
				if (_animatorAdded)
				{
					GameObject.Destroy(this._animator);
				}
				_animator = null;
			}
			this._resourcesHandler = null;
		}
		
		/// <summary>
		/// The previous non-empty id is removed from the load list when it differs, and a non-empty
		/// new id is added even when unchanged. Returns true when the id changed, such as empty to
		/// an id or one id to another; setting the same id returns false.
		/// </summary>
		public bool SetPartAnimationAssetId(string assetId)
		{
			var addedAssetId = assetId != _assetId;
			if (!String.IsNullOrEmpty(_assetId) && addedAssetId)
				_resourcesHandler.RemovePartAssetToLoad(_assetId);

			_assetId = assetId;
			if (!String.IsNullOrEmpty(_assetId))
				_resourcesHandler.AddPartAnimationToLoad(_assetId);

			return addedAssetId;
		}

		/// <summary>
		/// Returns false when the controller is not loaded or the target transform is missing. With
		/// no AnimatorTransformName the target is the first parenting rule's hotspot, falling back
		/// to the root; a named target has no fallback and adds a warning to the context when
		/// absent. An existing Animator is reused before a new one is added.
		/// </summary>
		public bool InstantiateAnimator(Transform rootTransform, VehicleActorPartGraphics askingGraphics, PartGraphicsUpdateCoroutineContext context)
		{
			_partTypeAnimation = askingGraphics.PartType.Animation;
			RuntimeAnimatorController prefabLoaded = _resourcesHandler.GetLoadedPartAnimation(_assetId);
			if (prefabLoaded != null)
			{
				Transform componentTargetTransform = null;
				if (_partTypeAnimation.AnimatorTransformName == string.Empty)
				{
					if (askingGraphics.GraphicParenting.ParentingRules.Count > 0)
					{
						componentTargetTransform = rootTransform.FindChildRecursively(askingGraphics.GraphicParenting.ParentingRules[0].ParentHotspotName, true);
					}
					if (componentTargetTransform == null)
					{
						componentTargetTransform = rootTransform;
					}
				}
				else
				{
					componentTargetTransform = rootTransform.FindChildRecursively(_partTypeAnimation.AnimatorTransformName, true);
				}

				if (componentTargetTransform == null)
				{
					context.WarningMessage.AppendLine(string.Format("Could not find transform named {0} in car hierarchy ! Ignoring that component. Bundle : {1}", _partTypeAnimation.AnimatorTransformName, _assetId));
				}
				else
				{
					if (prefabLoaded == null)
					{
						context.WarningMessage.AppendLine(string.Format("There is an issue when instantiating RuntimeAnimatorController from bundle {0}. The asset inside that bundle is not a RuntimeAnimatorController !", _assetId));
					}
					else
					{
						if (_animator == null)
						{
							_animator = componentTargetTransform.GetComponent<Animator>();

							if (_animator == null)
							{
								_animator = componentTargetTransform.gameObject.AddComponent<Animator>();
								// The added Animator keeps its state when its object is disabled
								// and enabled again.
								_animator.keepAnimatorStateOnDisable = true;
								_animatorAdded = true;
							}
						}

						_animator.runtimeAnimatorController = prefabLoaded;

						RetrieveAnimatedTransforms(componentTargetTransform, _partTypeAnimation, context);

						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Collects every descendant matching each configured name into context.AnimatedTransforms,
		/// creating the list on the first match and skipping duplicates, so several parts can add
		/// to one list.
		/// </summary>
		private void RetrieveAnimatedTransforms(Transform animatorTransform, VehiclePartTypeAnimation partTypeAnimation, PartGraphicsUpdateCoroutineContext context)
		{
			if (partTypeAnimation.InstantiatedAnimatedTransforms != null)
			{
				List<Transform> tempAnimatedTransforms = new List<Transform>(16);
				foreach (string animatedTransformName in partTypeAnimation.InstantiatedAnimatedTransforms)
				{
					tempAnimatedTransforms.Clear();
					animatorTransform.FindChildrenRecursively(animatedTransformName, ref tempAnimatedTransforms, false);
					if (context.AnimatedTransforms == null && tempAnimatedTransforms.Count > 0)
					{
						context.AnimatedTransforms = new List<Transform>();
					}
					List<Transform> contextAnimatedTransforms = context.AnimatedTransforms;

					foreach (Transform animatedTransform in tempAnimatedTransforms)
					{
						if (!contextAnimatedTransforms.Contains(animatedTransform))
						{
							contextAnimatedTransforms.Add(animatedTransform);
						}
					}
				}
			}
		}
	}
}
