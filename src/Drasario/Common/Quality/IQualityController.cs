/*
 * Accepts a QualityManager handler for tag-toggled events through Register.
 */
namespace Drasario.Common.Quality
{
    public interface IQualityController
    {
        void Register( QualityManager.TagToggledEventHandler tagToggledEventHandler );
    }
}
