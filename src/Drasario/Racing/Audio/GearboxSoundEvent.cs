/*
 * Signals gear changes to an audio event by comparing each new gearbox ratio with the one seen on
 * the previous call. A downshift sets the gear shift parameter to -1 and an upshift sets it to 1,
 * together with the output shaft rpm. A coroutine on the audio manager then sets the parameter
 * back to 0 one frame later. Delete stops a pending coroutine if the manager still exists.
 */
using System;
using System.Collections;
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Vehicle;
using FMOD.Studio;
using UnityEngine;

namespace Drasario.Racing.Audio
{
    public class GearboxSoundEvent : IVehicleSoundEvent
    {
        // PUBLIC
        public bool TryHandleGearboxSound(GearBoxEventArgs eventArgs)
        {
            bool success = true;
            bool hasShifted = false;
            
            // The downshift test runs first, so if both checks held, only -1 would be sent.
            if (eventArgs.HasShiftedDown(_previousGearBoxRatio))
            {
                success &= EventHandler.TrySetParameterValue(_gearShiftGearBoxParameter.id, -1);
                hasShifted = true;
            }
            else if (eventArgs.HasShiftedUp(_previousGearBoxRatio))
            {
                success &= EventHandler.TrySetParameterValue(_gearShiftGearBoxParameter.id, 1);
                hasShifted = true;
            }

            if (hasShifted)
            {
                success &= EventHandler.TrySetParameterValue(_outputShaftRPMGearBoxParameter.id, eventArgs.OutputShaftRpm);
                
                // Move the gear shift parameter to neutral to be able to change the ratio
                if (BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance != null)
                {
                    // Without a scene audio manager no coroutine runs, and the parameter stays at
                    // -1 or 1.
                    _backParameterToNeutral = BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance.StartCoroutine(BackParameterToNeutral());
                }
            }

            // Updated on every call, shift or not, so the comparison is always against the
            // previous call's ratio. It starts at Neutral.
            _previousGearBoxRatio = eventArgs.Ratio;
            
            // False can simply mean no shift happened on this call, not only that a parameter
            // update failed.
            return hasShifted && success;
        }
        
        // PRIVATE

        private GearBoxRatio _previousGearBoxRatio = GearBoxRatio.Neutral;
        private const string GEAR_SHIFT_PARAMETER_NAME = "gearshift";
        private const string OUTPUT_SHAFT_RPM_PARAMETER_NAME = "outputShaftRPM";
        
        private PARAMETER_DESCRIPTION _gearShiftGearBoxParameter;
        private PARAMETER_DESCRIPTION _outputShaftRPMGearBoxParameter;

        private Coroutine _backParameterToNeutral;

        protected override bool CheckParameters()
        {
            return EventHandler.TryGetParameterDescription(GEAR_SHIFT_PARAMETER_NAME, out _gearShiftGearBoxParameter) &&
                   EventHandler.TryGetParameterDescription(OUTPUT_SHAFT_RPM_PARAMETER_NAME, out _outputShaftRPMGearBoxParameter);
        }

        public override void Delete()
        {
            base.Delete();
            if (_backParameterToNeutral != null && BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance.StopCoroutine(_backParameterToNeutral);
                _backParameterToNeutral = null;
            }
        }

        private IEnumerator BackParameterToNeutral()
        {
            // wait one frame
            yield return null;

            EventHandler.TrySetParameterValue(_gearShiftGearBoxParameter.id, 0);
            _backParameterToNeutral = null;
        }
    }
}
