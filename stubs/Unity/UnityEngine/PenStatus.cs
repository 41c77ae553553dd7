// Stand-in for the Unity engine (UnityEngine.PenStatus): not the engine; the pen state a pointer event carries.
using System;

namespace UnityEngine
{
    [Flags]
    public enum PenStatus
    {
        None = 0,
        Contact = 1,
        Barrel = 2,
        Inverted = 4,
        Eraser = 8,
    }
}
