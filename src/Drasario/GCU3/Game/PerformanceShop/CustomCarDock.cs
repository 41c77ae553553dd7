/*
 * Marks an object with an inspector-set car dock type, Chassis by default.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class CustomCarDock : MonoBehaviour
    {
        [SerializeField]
        private CarDockType _overrideCarDockType = CarDockType.Chassis;

        public CarDockType OverrideCarDockType => _overrideCarDockType;
    }
}
