/*
 * Empty logger tag classes that streaming code passes as type arguments to its generic error
 * logging.
 */
using System.Diagnostics.Tracing;
using Drasario.Common;


namespace Drasario.Streaming
{
    public class StreamingTags : ILoggerTag
    {
        public class BigFileTags : ILoggerTag
        {
        }

        public class AsyncStreamingTags : ILoggerTag
        {
        }
    }
}
