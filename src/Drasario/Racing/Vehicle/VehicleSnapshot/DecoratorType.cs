/*
 * Serialized type name that the snapshot manager resolves and uses to wrap its name formatter.
 */
using System;
using UnityEngine;

namespace Drasario.Racing.Vehicle.VehicleSnapshot
{
    [Serializable]
    public class DecoratorType
    {
        [SerializeField] public string TypeName;
    }
}
