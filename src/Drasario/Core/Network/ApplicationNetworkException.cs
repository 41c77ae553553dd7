/*
 * Network-layer exception thrown when a request cannot proceed, for example with no network
 * manager or a failed re-login; it only forwards the standard Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Drasario.Core.Network
{
  [Serializable]
  public class ApplicationNetworkException : Exception
  {
    public ApplicationNetworkException()
    {
    }

    public ApplicationNetworkException(string message) : base(message)
    {
    }

    public ApplicationNetworkException(string message, Exception innerException) : base(message, innerException)
    {
    }

    protected ApplicationNetworkException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
