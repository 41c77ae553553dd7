/*
 * Base for asynchronous load results. It pairs a LoadResult status with an output of the generic
 * type, and both are fixed at construction and read-only afterwards.
 */
namespace Drasario.Core.Savegame
{
    public abstract class IAsyncLoadResult<t_output>
    {
        LoadResult _loadResult;
        t_output _loadOutput;

        public LoadResult LoadResult => _loadResult;
        public t_output LoadOutput => _loadOutput;

        public IAsyncLoadResult(LoadResult result, t_output output)
        {
            _loadResult = result;
            _loadOutput = output;
        }
    }
}
