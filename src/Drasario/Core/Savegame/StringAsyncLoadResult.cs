/*
 * Asynchronous load result carrying text. EMPTY is one shared NotAvailable result with an empty
 * string, returned when the file is busy.
 */
namespace Drasario.Core.Savegame
{
    public sealed class StringAsyncLoadResult : IAsyncLoadResult<string>
    {
        public StringAsyncLoadResult(LoadResult result, string output) : base(result, output)
        {
        }

        public static StringAsyncLoadResult EMPTY = new StringAsyncLoadResult(LoadResult.NotAvailable, string.Empty);
    }
}
