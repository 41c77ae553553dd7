/*
 * Keeps an obsolete Hammersley entry point that forwards its index and count unchanged to
 * RandomSequence.Hammersley.
 */
using System;
using Drasario.Graphics;
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public static class BRDFHelper
    {
        [Obsolete("Use RandomSequence.Hammersley instead.")]
        public static Vector2 Hammersley(uint i, uint count)
        {
            return RandomSequence.Hammersley(i, count);
        }
    }
}
