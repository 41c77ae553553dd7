/*
 * Both overloads split a possibly multicast delegate into its subscribers and call them one by one
 * in subscription order, each under its own try/catch, so an exception never reaches the caller.
 */
using System;

namespace Drasario.Common
{
    /// <summary>
    /// Raises an event so that a handler that throws is logged and the handlers after it still run.
    /// </summary>
    public static class ActionExtensions
    {
        public static void SafeInvoke(this Action action)
        {
            // An event with no subscribers is null, so raising it with none does nothing instead
            // of throwing.
            if (action == null) return;
            // Calling the delegate directly would stop at the first handler that throws.
            foreach (Delegate handler in action.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        public static void SafeInvoke<T>(this Action<T> action, T arg)
        {
            if (action == null) return;
            // Every handler receives the same arg.
            foreach (Delegate handler in action.GetInvocationList())
            {
                try
                {
                    ((Action<T>)handler)(arg);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }
}
