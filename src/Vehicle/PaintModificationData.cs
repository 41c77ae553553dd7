/*
 * Tracks a vehicle paint change: the applied paint, the paint the player selected, and the paint
 * being previewed with its state. All three start as the applied paint. IsModified compares
 * applied with selected, and SwitchCurrentToSelected commits the selection.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Vehicle
{
	public class PaintModificationData : IDeletable
	{
		private VehiclePaintPalette      _currentPaint;
		private VehiclePaintPalette      _selectedPaint;
		private VehiclePaintPalette      _previewedPaint;
		private PaintState       _previewedPaintState;

		public VehiclePaintPalette CurrentPaint
		{
			get { return _currentPaint; }
			private set { _currentPaint = value; }
		}

		public uint MaxPlayerLevel
		{
			get { return _maxPlayerLevel; }
			private set { _maxPlayerLevel = value; }
		}

		public int MaxWorkshopRank
		{
			get { return _maxWorkshopRank; }
			private set { _maxWorkshopRank = value; }
		}

		public VehiclePaintPalette SelectedPaint
		{
			get { return _selectedPaint; }
			set { _selectedPaint = value; }
		}

		public VehiclePaintPalette PreviewedPaint => _previewedPaint;

		public PaintState PreviewedPaintState => _previewedPaintState;

		/// <summary>
		/// Both limits default to Int32.MaxValue, and the constructor always overwrites them.
		/// </summary>
		private uint _maxPlayerLevel = Int32.MaxValue;
		private int _maxWorkshopRank    = Int32.MaxValue;

		public PaintModificationData(VehiclePaintPalette currentPaint, uint maxPlayerLevel, int maxWorkshopRank)
		{
			CurrentPaint  = currentPaint;
			_previewedPaint = currentPaint;
			_selectedPaint  = currentPaint;
			MaxPlayerLevel  = maxPlayerLevel;
			MaxWorkshopRank = maxWorkshopRank;

		}
		
		/// <summary>
		/// Drops the three paint references; the previewed state and the level limits keep their
		/// values.
		/// </summary>
		public void Delete()
		{
			CurrentPaint = null;
			_selectedPaint = null;
			_previewedPaint = null;
		}

		/// <summary>
		/// False right after construction and after SwitchCurrentToSelected, since both leave
		/// current and selected the same.
		/// </summary>
		public bool IsModified()
		{
			return CurrentPaint != SelectedPaint;
		}

		public void SetPreviewedPaint(VehiclePaintPalette previewed, PaintState previewedState)
		{
			_previewedPaint = previewed;
			_previewedPaintState = previewedState;
		}

		/// <summary>
		/// Reads the active game mode's save data when a mode is running, and returns
		/// PaintState.Default for any palette.
		/// </summary>
		public PaintState ComputePaintState(VehiclePaintPalette paintDescription)
		{
			Drasario.GCU3.Game.Save.GCU3PerformanceShopSaveData saveData = null;
			if (PerformanceShopGameMode.Current != null)
				saveData = PerformanceShopGameMode.Current.PerformanceShopSaveData;

			return PaintState.Default;
		}

		public void SwitchCurrentToSelected()
		{
			CurrentPaint = SelectedPaint;
		}
	}
}
