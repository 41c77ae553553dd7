namespace Drasario.Common.Quality
{
    /// <summary>
    /// Marker of a Quality: every type that QualityManager and the graphics quality lists hand out
    /// implements it (see Quality).
    /// </summary>
    public interface IQuality
    {
    }
}
