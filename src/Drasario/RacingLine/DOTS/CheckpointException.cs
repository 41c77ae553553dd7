/*
 * Exception for checkpoint errors that keeps a checkpoint index and a message and shows both
 * through its overridden ToString.
 */
using System;

namespace Drasario.RacingLine.DOTS
{
    public class CheckpointException : Exception
    {
        private int _checkpointIndex = -1;
        private string _message = string.Empty;

        public CheckpointException(int checkpointIndex, string message)
        {
            _checkpointIndex = checkpointIndex;
            _message = message;
        }

        public override string ToString()
        {
            return string.Format("Error on checkput {0}: {1}", _checkpointIndex, _message);
        }
    }
}
