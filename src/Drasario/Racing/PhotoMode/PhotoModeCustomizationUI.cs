/*
 * Builds the photo-mode customization menus for one vehicle actor and relays the player's choices.
 * Display rebuilds everything: for each actor part whose model offers alternatives it creates a
 * part item, placed under the cosmetic or performance layout, and for each paint palette with
 * alternatives it creates a paint zone. Item callbacks are re-raised as three events: a chosen
 * part, a chosen paint, or a part list for a batch screenshot. Each created item is tracked in a
 * list and subscribed to this component's handlers. Teardown unsubscribes each item before
 * destroying its GameObject, both on every refresh and in OnDestroy.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.Racing.PhotoMode
{
    [Serializable]
    public class PartChosenEvent : UnityEvent<VehiclePart> { }
    [Serializable]
    public class PaintChosenEvent : UnityEvent<VehiclePaintPalette> { }
    [Serializable]
    public class BatchPartsScreenshotEvent : UnityEvent<List<VehiclePart>> { }

    /// <summary>
    /// UI that allows player to interact with hypotetical VehicleActor customizations.
    /// On default, at least 2 LayoutGroups should be set to separate vehicle parts that are cosmetics from performance parts
    /// </summary>
    public class PhotoModeCustomizationUI : UIBehaviour
    {
        /// <summary>
        /// Where all parts that are cosmetics will be laid out
        /// </summary>
        [SerializeField]
        private LayoutGroup _cosmeticPartsLayout;

        /// <summary>
        /// Where all parts that are performance related will be laid out
        /// </summary>
        [SerializeField]
        private LayoutGroup _performancePartsLayout;

        [SerializeField]
        private LayoutGroup _paintsLayout;

        [SerializeField]
        private PhotoModeCustomizationUIPartItem _partItemPrefab;

        [SerializeField]
        private PhotoModeCustomizationUIPaintZone _paintTargetItemPrefab;

        [SerializeField]
        private PartChosenEvent _partChosenEvent = new PartChosenEvent();

		[SerializeField]
		private PaintChosenEvent _paintChosenEvent = new PaintChosenEvent();

		/// <summary>
		/// Has no SerializeField, so Unity does not serialize it and listeners cannot be wired in
		/// the inspector; they can only be added through BatchPartsScreenshot.
		/// </summary>
		private BatchPartsScreenshotEvent _batchPartsScreenshotEvent = new BatchPartsScreenshotEvent();

        /// <summary>
        /// Live items, each subscribed to this component's handlers; the Destroy methods walk these
        /// lists to unsubscribe and destroy them.
        /// </summary>
        private List<PhotoModeCustomizationUIPartItem> _instanciatedPartItems = new List<PhotoModeCustomizationUIPartItem>();
        private List<PhotoModeCustomizationUIPaintZone> _instanciatedPaintItems = new List<PhotoModeCustomizationUIPaintZone>();

        public PartChosenEvent PartChosen => _partChosenEvent;
        public PaintChosenEvent PaintChosen => _paintChosenEvent;
        public BatchPartsScreenshotEvent BatchPartsScreenshot => _batchPartsScreenshotEvent;

        /// <summary>
        /// Returns the tracked list itself, so changes a caller makes to it change what
        /// DestroyPartItems later tears down.
        /// </summary>
        public List<PhotoModeCustomizationUIPartItem> InstanciatedPartItems => _instanciatedPartItems;


		protected override void OnDestroy()
        {
            // Unsubscribes every created item and destroys its GameObject.
            DestroyPartItems();
            DestroyPaintItems();
            base.OnDestroy();
        }

        /// <summary>
        /// Display options to set a specified vehicle parts of a VehicleActor hypothetically customized
        /// </summary>
        public void Display(VehicleActor modifiedActor)
        {
            // Each refresh first destroys its own previous items, so calling Display again for
            // another actor replaces the menus rather than adding to them.
            RefreshDisplayedParts(modifiedActor);
            RefreshDisplayedPaints(modifiedActor);
        }

        private void RefreshDisplayedParts(VehicleActor actor)
        {
            DestroyPartItems();

            // The actor's PartsModule must be a VehicleActorPartsModule; any other type makes the
            // `as` cast yield null and the loop throw.
            foreach (VehicleActorPart actorPart in (actor.PartsModule as VehicleActorPartsModule).PartsByType.Values)
            {
                Transform partLayoutParent = ChoseParentLayout(actorPart);
                DisplayPartIfModifiable(actor, actorPart, partLayoutParent);
            }
        }

        /// <summary>
        /// Displays vehicle part only if alternatives are available in <see cref="VehicleCatalog"></see>
        /// </summary>
        private void DisplayPartIfModifiable(VehicleActor actor, VehicleActorPart actorPart, Transform parentTransform)
        {
            bool isCustomizable = false;
            // Refuses a second item for an actorPart that already has one; after the refresh's
            // teardown the list starts empty, so this only matters if the same part is met twice.
            PhotoModeCustomizationUIPartItem partItem = _instanciatedPartItems.Find(item => item.ActorPart == actorPart);

            VehicleModel model = actor.VehicleModel;
            List<VehiclePart> installableParts = new List<VehiclePart>();

            // This part has an option that should be shown
            if (actorPart.VehiclePart != null)    
            {
                // Fills installableParts with every part the model allows for this part type; this
                // same list is later handed to the item.
                model.RetrieveInstallableParts(actorPart.PartType.UniqueId, ref installableParts);
                // Two or more installable parts mean a real choice; with zero or one, only a
                // sub-slot with its own alternatives can still make the part customizable.
                if (installableParts.Count > 1)
                {
                    isCustomizable = true;
                }
                else if (actorPart.SubPartsBySlot != null)
                {
                    // At least one other option for a subpart of this part should be displayed
                    if (actorPart.SubPartsBySlot.FindValue(subPart => subPart.VehiclePart != null && subPart.VehiclePart.PartCollection.Count > 1) != null)
                    {
                        isCustomizable = true;
                    }
                }
            }
            
            if(isCustomizable && partItem == null)
            {
                // The item must be subscribed and tracked before anything else, because
                // DestroyPartItem only unsubscribes and destroys items found in the list.
                partItem = GameObject.Instantiate<PhotoModeCustomizationUIPartItem>(_partItemPrefab, parentTransform);
                partItem.Display(actor, actorPart, installableParts);
                partItem.PartChosen += OnPartChosen;
                partItem.PartsBatchLaunched += OnBatchLaunched;

                _instanciatedPartItems.Add(partItem);
            }
        }

        /// <summary>
        /// Uses the cosmetic layout for cosmetic part types and the performance layout for all
        /// others. This happens only when the part has a PartType and the cosmetic layout is
        /// assigned; otherwise this component's own transform is used.
        /// </summary>
        private Transform ChoseParentLayout(VehicleActorPart actorPart)
        {
            Transform parentTransform = null;
            
            if(actorPart.PartType != null && _cosmeticPartsLayout != null)
            {
                if (actorPart.PartType.IsCosmetic())
                {
                    parentTransform = _cosmeticPartsLayout.transform;
                }
                else
                {
                    parentTransform = _performancePartsLayout.transform;
                }
            }
            
            return parentTransform != null ? parentTransform : transform;
        }

        private void RefreshDisplayedPaints(VehicleActor actor)
        {
            DestroyPaintItems();

            VehicleModel model = actor.VehicleModel;
            List<VehiclePaintPalette> installablePaints = new List<VehiclePaintPalette>();

            // The actor's CustomizationModule must be a VehicleActorCustomizationModule for this
            // cast. Zones are created in SortedPaintPalettes order, which sets their order in the
            // layout.
            foreach (VehicleActorPaint actorPaint in (actor.CustomizationModule as VehicleActorCustomizationModule).SortedPaintPalettes)
            {
                installablePaints.Clear();
                model.RetrieveInstallablePaints(actorPaint.MainPaintZone, ref installablePaints);
                // A zone appears only for a palette with at least two installable paints; with
                // zero or one the palette is skipped.
                if (installablePaints.Count > 1)
                {
                    // This part has an option that should be shown
                    PhotoModeCustomizationUIPaintZone paintItemZone = GameObject.Instantiate<PhotoModeCustomizationUIPaintZone>(_paintTargetItemPrefab, _paintsLayout != null ? _paintsLayout.transform : transform);
                    paintItemZone.Display(actorPaint, installablePaints);
                    paintItemZone.PaintChosen += OnPaintChosen;
                    _instanciatedPaintItems.Add(paintItemZone);
                }
            }
        }

        private void DestroyPartItems()
        {
            if (_instanciatedPartItems != null)
            {
                // Each DestroyPartItem call removes element 0, so the count drops by one per pass
                // until the list is empty.
                while (_instanciatedPartItems.Count > 0)
                {
                    DestroyPartItem(_instanciatedPartItems[0]);
                }
                _instanciatedPartItems.Clear();
            }
        }

        /// <summary>
        /// Unsubscribing comes first because GameObject.Destroy only takes effect later in the
        /// frame, and this stops the item's events from reaching this UI meanwhile.
        /// </summary>
        private void DestroyPartItem(PhotoModeCustomizationUIPartItem partItemToDestroy)
        {
            partItemToDestroy.PartChosen -= OnPartChosen;
            partItemToDestroy.PartsBatchLaunched -= OnBatchLaunched;

            // The GameObject is destroyed only if this list tracked the item.
            if (_instanciatedPartItems.Remove(partItemToDestroy))
            {
                GameObject.Destroy(partItemToDestroy.gameObject);
            }
        }
        
        private void DestroyPaintItems()
        {
            if (_instanciatedPaintItems != null)
            {
                while (_instanciatedPaintItems.Count > 0)
                {
                    // Same pattern as part items: each call removes the first live element, and
                    // zones already destroyed are removed here, so the loop ends.
                    if (_instanciatedPaintItems[0] == null)
                    {
                        _instanciatedPaintItems.RemoveAt(0);
                        continue;
                    }
                    DestroyPaintItem(_instanciatedPaintItems[0]);
                }
                _instanciatedPaintItems.Clear();
            }
        }

        private void DestroyPaintItem(PhotoModeCustomizationUIPaintZone paintTargetToDestroy)
        {
            if (paintTargetToDestroy != null)
            {
                paintTargetToDestroy.PaintChosen -= OnPaintChosen;

                if (_instanciatedPaintItems != null && _instanciatedPaintItems.Remove(paintTargetToDestroy))
                {
                    GameObject.Destroy(paintTargetToDestroy.gameObject);
                }
            }
        }

        /// <summary>
        /// Forwards the item's SelectedPart, not the item itself.
        /// </summary>
        private void OnPartChosen(PhotoModeCustomizationUIPartItem partItem)
        {
            _partChosenEvent.Invoke(partItem.SelectedPart);
        }

		private void OnPaintChosen(PhotoModeCustomizationUIPaintZone paintItem)
		{
			_paintChosenEvent.Invoke(paintItem.SelectedPaint);
		}

		private void OnBatchLaunched(PhotoModeCustomizationUIPartItem partItem)
		{
            // Forwards the item's whole InstallableParts list so every option can be captured in
            // one batch.
            _batchPartsScreenshotEvent.Invoke(partItem.InstallableParts);
		}
	}
}
