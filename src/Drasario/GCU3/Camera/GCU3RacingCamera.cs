/*
 * Racing camera that initializes its orbital and cockpit camera modules with the target vehicle's
 * input module and keeps each player's chosen hotspot in the options save data. The save module is
 * fetched lazily from the save strategy singleton, and OnDestroy saves it only if it was fetched.
 * Every hotspot switch stores the index for the player's input index, and the default hotspot is
 * that stored index applied instantly.
 */
using System.Collections.Generic;
using Drasario.GCU3.Game.Save;
using Drasario.Racing.Camera;
using Drasario.Racing.CinemachineCamera;
using UnityEngine;

namespace Drasario.GCU3.Camera
{
public sealed partial class GCU3RacingCamera : CinemachineRacingCamera
{
    private GCU3OptionsSaveModule _optionsSaveModule;
    [SerializeField] private List<OrbitalRacingCameraModule> _orbitalCameras;
    [SerializeField] private List<CockpitRacingCameraModule> _cockpitCameras;

    private GCU3OptionsSaveModule OptionsSaveModule
    {
        get
        {
            // Cached after the first lookup. Only the hotspot methods reach this getter, so if no
            // hotspot was touched the field stays null and OnDestroy skips saving.
            if (_optionsSaveModule is null)
            {
                _optionsSaveModule = TrueSingleton<Save.GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>();
            }

            return _optionsSaveModule;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (_optionsSaveModule is not null)
        {
            _optionsSaveModule.TrySave();
            _optionsSaveModule = null; // Clear the reference
        }
    }

    protected override void Initialize(bool restart)
    {
        base.Initialize(restart);

        // Either list may be unassigned. TargetVehicleActor is dereferenced for each module, so it
        // has to be available once base.Initialize returns.
        if (_orbitalCameras is not null)
        {
            foreach (var orbitalCamera in _orbitalCameras)
            {
                orbitalCamera.Initialize(this, TargetVehicleActor.VehicleInputControllerActorModule);
            }
        }

        if(_cockpitCameras is not null)
        {
            foreach (var cockpitCamera in _cockpitCameras)
            {
                cockpitCamera.Initialize(this, TargetVehicleActor.VehicleInputControllerActorModule);
            }
        }
    }

    public override void SwitchToHotspotIndex(int index = -1, bool instant = false)
    {
        base.SwitchToHotspotIndex(index, instant);
        // Stored after the base switch, including the default -1, so ActivateDefaultHotspot later
        // replays the last choice.
        OptionsSaveModule.OptionsSaveData.GameSaveData.PreferredHotspots[GetPlayerInputIndex()] = index;
    }

    public override void ActivateDefaultHotspot()
    {
        // Goes through the virtual override, so the same index is written back to the save data.
        SwitchToHotspotIndex(OptionsSaveModule.OptionsSaveData.GameSaveData.PreferredHotspots[GetPlayerInputIndex()], true);
    }

    private int GetPlayerInputIndex()
    {
        return TargetVehicleActor.VehicleInputControllerActorModule.PlayerInput.playerIndex;
    }
}
}
