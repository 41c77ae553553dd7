/*
 * Racing line draw modes, where Count (4) counts the modes before it, plus per-image data holding
 * a colour coefficient.
 */
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Racing.RacingLine
{
    public enum RacingLineDrawMode
    {
        Colored3d,
        Colored2d,
        SingleColor2d,
        None,
        Count
    }
    
    public struct RacingLineImageData
    {
        public float colorCoefficient;
    }
}
