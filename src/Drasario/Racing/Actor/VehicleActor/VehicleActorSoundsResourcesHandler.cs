/*
 * Collects FMOD bank paths when constructed: the vehicle's own bank and the common vehicle bank
 * from the audio manager settings. It then loads and unloads them through the FMOD runtime
 * manager. LoadAllAssets marks the banks as loaded, requests each one and yields until no bank is
 * loading, and UnloadAllAssets unloads them only while that mark is set. If the vehicle
 * description is missing, the list stays empty and no banks are requested.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Catalogs;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using static Drasario.Racing.RacingTags;
using Drasario.Racing.Vehicle.Save;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FMODUnity;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorSoundsResourcesHandler : IVehicleActorResourcesHandler
    {       
        private VehicleSaveData _vehicleSaveData = null;

        public VehicleActorSoundsResourcesHandler(VehicleSaveData vehicleSaveData) : base(vehicleSaveData)
        {
            _vehicleSaveData = vehicleSaveData;
            
            // Field initializers run before the constructor body, so the list declared below
            // already exists here.
            _loadedBanks.Clear();

            var description = _vehicleSaveData.FindVehicleDescription();

            if (description == null)
            {
                IDrasarioLogger.LogError<AudioTag>(GetType().Name, $"Vehicle description not found from model id : {_vehicleSaveData.ModelDescUniqueID}", null);
                return;
            }

            // vehicle bank
            var vehicleBank = description.VehicleAudio.BankPath;
            AddBank(vehicleBank, description);

            // vehicle common bank
            var commonSoundPlayerSettings = AudioManagerFMOD.Instance.VehicleCommonSoundEventSettings;
            if (commonSoundPlayerSettings != null)
            {
                var vehicleCommonBankRef = commonSoundPlayerSettings.CommonBankRef;
                AddBank(vehicleCommonBankRef, description);
            }
            else
            {
                IDrasarioLogger.LogError<AudioTag>(GetType().Name, "VehicleCommonSoundEventSettings is not set in the AudioManagerFMOD", null);
            }
        }

        /// <summary>
        /// Bank paths to load, kept after unloading so the same banks can be loaded again.
        /// </summary>
        private List<string> _loadedBanks = new List<string>();
        private bool _banksLoaded = false;

        public override void Delete()
        {
            UnloadAllAssets();
            _vehicleSaveData = null;
        }

        /// <summary>
        /// Null or empty paths are logged and left out of the list.
        /// </summary>
        void AddBank(string bank, VehicleDescription desc)
        {
            if (!string.IsNullOrEmpty(bank))
            {
                _loadedBanks.Add(bank);
            }
            else
            {
                IDrasarioLogger.LogError<ActorTags.Modules>(GetType().Name, $"Won't load empty audio bank for desc {desc.UniqueId}", null);
            }
        }

        /// <summary>
        /// Each listed bank is unloaded once per call after a load; the list is kept for later reloads.
        /// </summary>
        public override void UnloadAllAssets()
        {
            if (!_banksLoaded)
            {
                return;
            }
            _banksLoaded = false;
            foreach (var bank in _loadedBanks)
            {
                RuntimeManager.UnloadBank(bank);
            }
        }

        public override void PreloadAllAssets()
        {
            LoadAllAssets();
        }

        public override async Task LoadAllAssets()
        {
            // Setting the mark first lets UnloadAllAssets release these banks once this call has
            // started.
            _banksLoaded = true;
            foreach (var bank in _loadedBanks)
            {
                try
                {
                    RuntimeManager.LoadBank(bank, false);
                }
                catch (BankLoadException e)
                {
                    // A failing bank is logged and the loop goes on with the next one.
                    UnityEngine.Debug.LogException(e);
                }
            }         

            // The wait checks every bank the runtime manager is loading, not only this handler's,
            // and yields once per pass.
            while (RuntimeManager.AnyBankLoading())
            {
                await Task.Yield();
            }
        }
    }
}
