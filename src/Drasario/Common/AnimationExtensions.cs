/*
 * Resets each clip of an Animation to frame zero by sampling every state in turn, and leaves each
 * iterated state disabled afterwards.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Drasario.Common
{
    public static class AnimationExtensions
    {
        public static void _Rewind(this Animation animation)
        {
            foreach (AnimationState state in animation)
            {
                state.time = 0f;
                state.enabled = true;
                state.weight = 1f;
                // Sample applies the enabled state's pose now, before it is disabled.
                animation.Sample();
                state.enabled = false;
            }
        }
    }
}
