/*
 * Shows one shaft's inertia and ratio, and passes its input and output anchor data on to two
 * nested anchor readouts.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public class ShaftDebugUIMechanism : IDebugUIMechanism
    {
        [SerializeField]
        DynamicsDebugUIValues _inertia = default;
        [SerializeField]
        DynamicsDebugUIValues _ratio = default;
        [SerializeField]
        ShaftAnchorDebugUIMechanism _inputAnchor = default;
        [SerializeField]
        ShaftAnchorDebugUIMechanism _outputAnchor = default;

        /// <summary>
        /// Overwrites all four readouts from the given ShaftMotion; each anchor readout formats its
        /// own data.
        /// </summary>
        internal void SetValues(ShaftMotion shaftMotion)
        {
            _inertia.SetValue(shaftMotion.Inertia);
            _ratio.SetValue(shaftMotion.Ratio);
            _inputAnchor.SetValues(shaftMotion.InputShaftAnchorMotion);
            _outputAnchor.SetValues(shaftMotion.OutputShaftAnchorMotion);
        }
    }
}
