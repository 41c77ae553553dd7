/*
 * Sets a Selectable's interactable flag to a configured value when the first device attaches and
 * to the opposite value when the last detaches; it does nothing while no Selectable is assigned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Core.Inputs
{
    public class InteractionDeviceConnectionHandler : DeviceConnectionHandler
    {
        [SerializeField]
        private Selectable _selectable;
        [SerializeField]
        private bool _stateWhenDeviceAttached;

        protected override void OnFirstDeviceAttached()
        {
            if (_selectable != null)
            {
                _selectable.interactable = _stateWhenDeviceAttached;
            }
        }

        protected override void OnLastDeviceDetached()
        {
            if (_selectable != null)
            {
                _selectable.interactable = !_stateWhenDeviceAttached;
            }
        }
    }
}
