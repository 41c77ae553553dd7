/*
 * Holds one wheel's index with references to the vehicle dynamics and to its owning
 * VehicleWheelDirtiness, and Delete drops both references; GetGroundType returns null.
 */
using Drasario.Common;
using UnityEngine;
using Drasario.Vehicle;
using Drasario.Core;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class WheelDirtiness : IDeletable
    {
        private Dynamics _dynamics = null;
        private VehicleWheelDirtiness _owner = null;
        private int _wheelId = -1;

        public WheelDirtiness(Dynamics dynamics, int wheelId, VehicleWheelDirtiness owner)
        {
            _dynamics = dynamics;
            _wheelId = wheelId;
            _owner = owner;
        }

        public void Delete()
        {
            _dynamics = null;
            _owner = null;
        }

        public Material GetGroundType()
        {
            return null;
        }
    }
}
