/*
 * Carries the status and byte output of an asynchronous load. NULL is one shared NotAvailable
 * result that holds no bytes.
 */
namespace Drasario.Core.Savegame
{
    public sealed class ByteArrayAsyncLoadResult : IAsyncLoadResult<byte[]>
    {
        public ByteArrayAsyncLoadResult(LoadResult result, byte[] output) : base(result, output)
        {
        }

        public static ByteArrayAsyncLoadResult NULL = new ByteArrayAsyncLoadResult(LoadResult.NotAvailable, null);
    }
}
