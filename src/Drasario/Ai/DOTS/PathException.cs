/*
 * Exception type for path errors that carries only a message; ToString defers to the base.
 */
using System;

namespace Drasario.Ai.DOTS
{
    public class PathException : Exception
    {
        public PathException(string message) : base(message) { }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
