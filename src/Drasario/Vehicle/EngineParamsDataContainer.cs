/*
 * Container of engine-mechanism parameter entries by level. It adds nothing to the base
 * container's level search, blending helpers and lifecycle calls.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    [Serializable]
    public class EngineParamsDataContainer : ParamsDataContainer<EngineMechanismParamsData>
    {
        //=============================================
    }
}
