using System;
using UnityEngine.Events;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Raises a UnityEvent so that a listener that throws is logged instead of breaking the caller.
    /// </summary>
    public static class UnityEventExtensions
    {
        public static void SafeInvoke(this UnityEvent unityEvent)
        {
            if (unityEvent == null) return;
            try
            {
                unityEvent.Invoke();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }
    }
}
