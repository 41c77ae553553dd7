using Drasario.DOTS;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// One entry of the racing line project settings: it registers its own blob to the database
    /// and unregisters it.
    /// </summary>
    public interface IRacingLineSettings : IBlobAssetDatabaseRegistrar
    {
    }
}
