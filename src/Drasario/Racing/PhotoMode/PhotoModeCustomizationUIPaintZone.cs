/*
 * Shows one paint zone of a vehicle actor: a label for the zone, the name of the selected paint,
 * and one paint item per installable palette. A selection frame is moved onto the item holding the
 * selected paint. Display must be called first, because it sets the actor paint, the list and the
 * initial selection that RefreshPaints uses. Clicking a different item updates the name and the
 * frame, then raises PaintChosen with this zone, and listeners read SelectedPaint.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.Racing.PhotoMode
{
	/// <summary>
	/// UI that allows player to interact with hypotetical VehicleActor customizations.
	/// </summary>
	public class PhotoModeCustomizationUIPaintZone : UIBehaviour
	{
		[SerializeField]
		private TextMeshProUGUI _textPaintZone;

		[SerializeField]
		private TextMeshProUGUI _textPaintName;

		[SerializeField]
		private RectTransform _selectionFrame;

		[SerializeField]
		private LayoutGroup _paintItemsParent;

		[SerializeField]
		private PhotoModeCustomizationUIPaintItem _paintItemPrefab;

		private VehicleActorPaint _actorPaint;
		private List<VehiclePaintPalette> _installablePaints;
		/// <summary>
		/// Compared with == against each item's Paint to decide where the selection frame goes.
		/// </summary>
		private VehiclePaintPalette _selectedPaint;
		private List<PhotoModeCustomizationUIPaintItem> _instanciatedPaintItems = new List<PhotoModeCustomizationUIPaintItem>();
		private Action<PhotoModeCustomizationUIPaintZone> _paintChosenEvent;

		public event Action<PhotoModeCustomizationUIPaintZone> PaintChosen
		{
			add { _paintChosenEvent += value; }
			remove { _paintChosenEvent -= value; }
		}

		public VehicleActorPaint ActorPaint => _actorPaint;

		public VehiclePaintPalette SelectedPaint => _selectedPaint;

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void OnDestroy()
		{
			if(_installablePaints != null)
			{
				_installablePaints.Clear();
				_installablePaints = null;
			}
			_actorPaint = null;
			_selectedPaint = null;
			base.OnDestroy();
		}

		public void Display(VehicleActorPaint actorPaint, List<VehiclePaintPalette> installablePaints)
		{
			_actorPaint = actorPaint;
			_installablePaints = installablePaints;
			// Starts from the actor's current paint, so the frame lands on the matching item when
			// the items are built.
			_selectedPaint = _actorPaint.VehiclePaint;

			if(_textPaintZone != null)
			{
				_textPaintZone.text = _actorPaint.ToString();
			}
			
			if(_textPaintName != null)
			{
				_textPaintName.text = _actorPaint.VehiclePaint.ToString();
			}

			RefreshPaints();
		}

		private void RefreshPaints()
		{
			// Clears earlier items first, parking the frame back on this transform if it sat on
			// one of them.
			DestroySubPaintItems();
			Transform parentTransform = _paintItemsParent != null ? _paintItemsParent.transform : transform;

			for (int i = 0; i < _installablePaints.Count; i++)
			{
				PhotoModeCustomizationUIPaintItem paintItem = GameObject.Instantiate<PhotoModeCustomizationUIPaintItem>(_paintItemPrefab, parentTransform);
				paintItem.Display(_installablePaints[i]);
				paintItem.PaintChosen += OnPaintChosen;
				_instanciatedPaintItems.Add(paintItem);

				if (_selectionFrame != null)
				{
					// If no installable paint equals the selection, the loop never moves or shows
					// the frame.
					if (_selectedPaint == paintItem.Paint)
					{
						// Passing false keeps the frame's local layout values, so it fits onto the
						// new item instead of keeping its old world position.
						_selectionFrame.SetParent(paintItem.transform, false);
						_selectionFrame.gameObject.SetActive(true);
					}
				}
			}
		}

		private void DestroySubPaintItems()
		{
			// Each DestroySubPaintItem call removes element 0, so the loop ends once every item is
			// gone.
			while (_instanciatedPaintItems.Count > 0)
			{
				DestroySubPaintItem(_instanciatedPaintItems[0]);
			}
		}

		private void DestroySubPaintItem(PhotoModeCustomizationUIPaintItem paintItemToDestroy)
		{
			paintItemToDestroy.PaintChosen -= OnPaintChosen;
			if (_instanciatedPaintItems.Remove(paintItemToDestroy))
			{
				if (_selectionFrame != null)
				{
					if (_selectedPaint == paintItemToDestroy.Paint)
					{
						// The frame is a child of the selected item, so it must be moved off
						// before the item is destroyed, or it would be destroyed with it.
						_selectionFrame.SetParent(transform, false);
						_selectionFrame.gameObject.SetActive(false);
					}
				}
				GameObject.Destroy(paintItemToDestroy.gameObject);
			}
		}

		private void OnPaintChosen(PhotoModeCustomizationUIPaintItem paintItem)
		{
			// Clicking the already selected paint changes nothing and raises no event.
			if (_selectedPaint != paintItem.Paint)
			{
				_selectedPaint = paintItem.Paint;
				if (_textPaintName != null)
				{
					_textPaintName.text = _selectedPaint.ToString();
				}
				if (_selectionFrame != null)
				{
					_selectionFrame.SetParent(paintItem.transform, false);
					_selectionFrame.gameObject.SetActive(true);
				}
				// Raised last, so listeners that read SelectedPaint get the new paint.
				_paintChosenEvent?.Invoke(this);
			}
		}
	}
}
