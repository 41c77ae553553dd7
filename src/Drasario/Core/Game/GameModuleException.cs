/*
 * Exception that stores the failing module's name in Source; ToString prints only that name and
 * the cause, with no stack trace.
 */
using System;

namespace Drasario.Core.Game
{
    public class GameModuleException : Exception
    {
        string _cause;
        public GameModuleException(string moduleName, string cause) : base(cause)
        {
            Source = moduleName;
            _cause = cause;
        }

        public override String ToString()
        {
            return "Exception in " + Source + ": " + _cause;
        }
    }
}
