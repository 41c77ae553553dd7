/*
 * Logger tag types for DOTS runtime errors, with a nested tag for blob assets.
 */
using Drasario.Common;

namespace Drasario.DOTS
{
    public class DOTSRuntimeTags : ILoggerTag
    {
        public class BlobAssetsTag : ILoggerTag
        {
        }
    }
}
