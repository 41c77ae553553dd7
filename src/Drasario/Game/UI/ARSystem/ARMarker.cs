/*
 * Element whose GameObject is given scaling, fading and billboard components through Unity's
 * RequireComponent.
 */
using UnityEngine;

namespace Drasario.Game.UI.ARSystem
{
    [RequireComponent(typeof(ARScalingComponent))]
    [RequireComponent(typeof(ARFadingComponent))]
    [RequireComponent(typeof(ARBillboardComponent))]
    public class ARMarker : IARElement
    {
        
    }
}
