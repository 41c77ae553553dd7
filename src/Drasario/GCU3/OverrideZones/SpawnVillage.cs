/*
 * Serializable override parameter set for village spawning; it declares no fields.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.OverrideZones
{
    [Serializable]
    public class SpawnVillage : OverrideTypeParameters
    {
    }
}
