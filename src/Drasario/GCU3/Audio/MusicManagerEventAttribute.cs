using System;
using UnityEngine;

namespace Drasario.GCU3.Audio
{
    /// <summary>
    /// Decorator attribute to specialize <see cref="FMODUnity.EventReference" /> UI overriden setup <see cref="GCU3MusicManagerEventDrawer" /> handled by Unity
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class MusicManagerEventAttribute : PropertyAttribute
    {
    }
}
