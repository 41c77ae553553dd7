/*
 * Pushes a list of FMOD parameter name/value pairs, set in the Inspector, onto a Studio event
 * instance one at a time, logging each call's result.
 */
using System;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;
using Drasario.GCU3;
using Drasario.Common;

namespace Drasario.Core.Audio.FMOD
{
    [Serializable]
    public sealed class FMODParametersApplier
    {
        [SerializeField]
        private ParamRef[] _paramRefs = new ParamRef[0];

        public void SetParameters(in EventInstance instance)
        {
            foreach (var paramRef in _paramRefs)
            {
                // A failing result is only logged, and the loop goes on with the remaining
                // parameters. An empty array sets nothing.
                var result = instance.setParameterByName(paramRef.Name, paramRef.Value);
                IDrasarioLogger.LogDebug<GCU3Tags.Audio>($"{nameof(FMODParametersApplier)}.{nameof(SetParameters)}({nameof(instance)}: {instance}) : setting {paramRef.Name} = {paramRef.Value} returned {result}.");
            }
        }
    }
}
