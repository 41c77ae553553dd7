/*
 * Exception thrown when adding a state or a child machine would nest a state machine inside
 * itself.
 */
using System;

namespace Drasario.Core.FiniteStateMachine
{
	public class FsmLoopException : Exception
    {
        public FsmLoopException() : base() {}
		
        public FsmLoopException(string message) : base(message) {}
		
        public FsmLoopException(string message, Exception innerException) : base(message, innerException) {}
    }
}
