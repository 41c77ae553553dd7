/*
 * Holds a vehicle actor's paint and decal customization. Paints are built from save data in the
 * order of the paint zones in the catalog configuration and combined into a displayed paint
 * composition, and one decal is kept per DecalTarget value. Initializing from save data also
 * reorders the save's paint list in place so entry k matches zone k, inserting defaults for
 * missing zones and trimming extra entries. SwitchPaint and SwitchDecal change what is shown, can
 * write the choice into save data, and notify subscribers through the paint-changed and
 * decals-switched events.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorCustomizationModule : IVehicleActorCustomizationModule
    {
        #region Public properties

        public List<VehicleActorPaint>                          SortedPaintPalettes { get => _sortedPaintPalettes; }
        public Dictionary<int, VehicleActorDecal>               DecalsByTarget      { get => _decalsByTarget; }
        public VehicleActorPaintComposition                     PaintComposition    { get => _paintComposition; }

        #endregion

        #region Events

        /// <summary>
        /// Remove-then-add means a handler subscribed twice is still called once; the bool tells
        /// listeners whether the change was applied to save data.
        /// </summary>
        public event Action<VehicleActorPaintComposition, bool> VehiclePaintChangedEvent
        {
            add { _vehiclePaintChangedEvent -= value; _vehiclePaintChangedEvent += value; }
            remove { _vehiclePaintChangedEvent -= value; }
        }
        
        public event Action<bool> DecalsSwitched
        {
            add { _decalsSwitchedEvent -= value; _decalsSwitchedEvent += value; }
            remove { _decalsSwitchedEvent -= value; }
        }

        #endregion

        #region Private variables

        private List<VehicleActorPaint>             _sortedPaintPalettes    = new List<VehicleActorPaint>();
        // We order the paint descriptions by the order of their zones in the catalog.
        // The index in the _sortedPaintPalettes list represents the priority (i = 0 => highest priority)

        private VehicleActorPaintComposition        _paintComposition       = new VehicleActorPaintComposition();

        /// <summary>
        /// Keyed by the integer value of DecalTarget and filled once per enum value in
        /// InitializeDecalsFromSaveData.
        /// </summary>
        private Dictionary<int, VehicleActorDecal>  _decalsByTarget         = new Dictionary<int, VehicleActorDecal>();

        private IRenderingAccessor                  _renderingAccessor;
        
        /// <summary>
        /// Stays null if the catalog lookup in the constructor fails; paint initialization then
        /// builds no paints and only refreshes the composition.
        /// </summary>
        private List<VehiclePaintZone>              _paintZones;

        private Action<VehicleActorPaintComposition, bool>
                                                    _vehiclePaintChangedEvent;

        private Action<bool>                        _decalsSwitchedEvent;

        #endregion

        #region Public functions

        public VehicleActorCustomizationModule(IRenderingAccessor renderingAccessor)
        {
            _renderingAccessor = renderingAccessor;
            if (VehiclePaintsCatalog.TryRetrieveConfiguration(out VehiclePaintsConfigurationDescription paintsConfigurationDescription))
            {
                _paintZones = paintsConfigurationDescription.Zones;   
            }
        }
        
        public override void Delete()
        {
            _vehiclePaintChangedEvent = null;
            _decalsSwitchedEvent = null;
            
            _renderingAccessor = null;
            _paintZones = null;

            if (_sortedPaintPalettes != null)
            {
                foreach (var sortedVehiclePaintPalette in _sortedPaintPalettes)
                {
                    sortedVehiclePaintPalette.Delete();
                }
                
                _sortedPaintPalettes.Clear();
                _sortedPaintPalettes = null;
            }

            _paintComposition?.Dispose();
            _paintComposition = null;

            if (_decalsByTarget != null)
            {
                foreach (var decalByID in _decalsByTarget)
                {
                    decalByID.Value.Delete();
                }
                
                _decalsByTarget.Clear();
                _decalsByTarget = null;
            }
        }
        
        public override void Deactivate() {}
        public override void Activate() {}
        
        public override bool TryInitializeFromSaveData(VehicleSaveData vehicleSaveData)
        {
            // If the rendering accessor returns no vehicle model, both initializers log an error
            // and return without building anything, yet this method still returns true.
            var vehicleModel = _renderingAccessor.GetVehicleModel();

            InitializePaintsFromSaveData(vehicleSaveData, vehicleModel);
            InitializeDecalsFromSaveData(vehicleSaveData, vehicleModel);
            
            return true;
        }

        /// <summary>
        /// Switches paint for a vehicle actor. 
        /// </summary>
        /// <param name="paintDescription">New paint description.</param>
        /// <param name="applyToSave">If true, the change will be reflected in the save data.</param>
        public void SwitchPaint(VehiclePaintPalette paintDescription, bool applyToSave)
        {
            // With applyToSave set, every sorted paint whose main zone equals the new palette's
            // main zone takes the new description; a palette without a main zone is never written
            // to save data.
            if (applyToSave && paintDescription.GetMainZone() != null) // Warn the actor's data that its new paint should replace the old one
            {
                foreach (var paint in _sortedPaintPalettes)
                {
                    if (paint.MainPaintZone == paintDescription.GetMainZone())
                    {
                        paint.SetDescription(paintDescription);
                    }
                }
            }

            // Subscribers are notified when the composition reports a change in displayed
            // settings, or whenever applyToSave is set even if nothing visible changed. The save
            // update runs first, so the palettes passed in already carry the new description.
            if (_paintComposition.TryRefreshDisplayedSettings(_sortedPaintPalettes, paintDescription) || applyToSave)
            {
                _vehiclePaintChangedEvent?.Invoke(_paintComposition, applyToSave);
            }
        }
        
        /// <summary>
        /// Switches decal for a vehicle actor.
        /// </summary>
        public void SwitchDecal(DecalTarget decalTarget, VehicleDecal decalDescription, bool applyToSave)
        {
            if (applyToSave)
            {
                // The indexer throws KeyNotFoundException if decals were never built for this
                // target, for example when initialization found no vehicle model.
                _decalsByTarget[(int)decalTarget].SetDescription(decalDescription, _renderingAccessor.GetVehicleSaveData());
            }
            
            // The event always carries true and fires whether or not applyToSave is set.
            _decalsSwitchedEvent?.Invoke(true);
        }

        #endregion

        #region Private functions

        private void InitializePaintsFromSaveData(VehicleSaveData vehicleSaveData, VehicleModel vehicleModel)
        {
            if (vehicleModel == null)
            {
                Logger.LogError($"{GetType()}", $"No vehicle model to initialize paints");
                return;
            }

            if (_paintZones != null)
            {
                var vehiclePaintZonesCount = _paintZones.Count;
                // This count is raised by hand whenever a default is inserted, so it keeps
                // matching the live list length for the search bound and the final trim.
                var vehiclePaintsSaveDataCount = vehicleSaveData.PaintsData.Count;
            
                for (int k = 0; k < vehiclePaintZonesCount; k++)
                {
                    VehiclePaintZone vehiclePaintZone = _paintZones[k];
                    VehicleActorPaint vehicleActorPaint = null;

                    // The search starts at k because entries before k are already matched and in
                    // place. Example: zones [A, B] and save [B, A]; for k = 0, A is found at i = 1
                    // and swapped in, giving [A, B]; for k = 1, B is found at i = 1 with no swap.
                    for (int i = k; i < vehiclePaintsSaveDataCount; i++)
                    {
                        VehiclePaintSaveData vehiclePaintSaveData = vehicleSaveData.PaintsData[i];
                        if (vehiclePaintSaveData.ZoneUniqueID == vehiclePaintZone.UniqueId)
                        {
                            if (i != k)
                            {
                                vehicleSaveData.PaintsData.Swap(i, k);
                            }

                            vehicleActorPaint = InstantiateVehicleActorPaint(vehicleModel, vehiclePaintSaveData);
                            break;
                        }
                    }
                
                    // If there is no paint associated to this zone, create a paint save data with default value
                    // and add it to the list both for the save data and the sorted paint palettes
                    // at the index k.
                    if (vehicleActorPaint == null)
                    {
                        // A default entry is inserted at index k, shifting later entries right by
                        // one, which is why the count is incremented.
                        VehiclePaintSaveData vehiclePaintSaveData =
                            new VehiclePaintSaveData(vehiclePaintZone.UniqueId);
                        vehicleSaveData.PaintsData.Insert(k, vehiclePaintSaveData);
                        vehiclePaintsSaveDataCount++;
                        vehicleActorPaint = InstantiateVehicleActorPaint(vehicleModel, vehiclePaintSaveData);
                    }

                    // Appending exactly once per zone keeps this list index-aligned with the zone
                    // list and with the first entries of the save's paint list.
                    _sortedPaintPalettes.Add(vehicleActorPaint);
                }

                // Example: with 2 zones and 3 saved paints, one of which matches no zone, the loop
                // leaves the unmatched paint at index 2, and RemoveRange(2, 1) drops it.
                if (vehiclePaintsSaveDataCount > vehiclePaintZonesCount)
                {
                    // If there was at least one paint that wasn't used, remove them from the save data list.
                    vehicleSaveData.PaintsData.RemoveRange(vehiclePaintZonesCount, vehiclePaintsSaveDataCount - vehiclePaintZonesCount);
                }
            }
            
            _paintComposition.TryRefreshDisplayedSettings(_sortedPaintPalettes, null);
        }
        
        private void InitializeDecalsFromSaveData(VehicleSaveData vehicleSaveData, VehicleModel vehicleModel)
        {
            if (vehicleModel == null)
            {
                Logger.LogError($"{GetType()}", $"No vehicle model to initialize decals");
                return;
            }

            // If a target's key already exists, because the enum has members sharing a value or
            // because this ran twice, the error is logged and the newly built decal is not stored.
            foreach(DecalTarget target in Enum.GetValues(typeof(DecalTarget)))
            {
                var decal = new VehicleActorDecal(vehicleModel, vehicleSaveData, target);
                if (!_decalsByTarget.ContainsKey((int)(target)))
                {
                    _decalsByTarget.Add((int)(target), decal);
                }
                else
                {
                    Logger.LogError($"{GetType()}", "Already has a decal for target " + target +". There may be a save data issue.");
                }
            }
        }

        /// <summary>
        /// This is a protected virtual factory, so a derived module can supply its own paint type;
        /// both the matched and the default paths in InitializePaintsFromSaveData use it.
        /// </summary>
        protected virtual VehicleActorPaint InstantiateVehicleActorPaint(VehicleModel vehicleModel, VehiclePaintSaveData vehiclePaintSaveData)
        {
            return new VehicleActorPaint(vehicleModel, vehiclePaintSaveData);
        }
        #endregion
    }
}
