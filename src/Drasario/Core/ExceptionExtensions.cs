/*
 * Shortens an exception's full text by cutting everything from the first "--- End of stack trace"
 * marker onward; without the marker the whole ToString output is returned.
 */
using System;

namespace Drasario.Core
{
    public static class ExceptionExtensions
    {
        public static string TrimExcessStack(this Exception exception)
        {
            string stackTrace = exception.ToString();
            int stackEnd = stackTrace.IndexOf("--- End of stack trace");
            if (stackEnd != -1)
            {
                stackTrace = stackTrace.Substring(0, stackEnd);
            }

            return stackTrace;
        }
    }
}
