/*
 * Ways a part's in-game name is produced; ConcatenateTypeLevel is zero and the default.
 */
namespace Drasario.Racing.Catalogs
{
    public enum PartIngameNaming
    {
        ConcatenateTypeLevel = 0,
        UseLocalization = 1,
        UseEditionName = 2
    }
}
