namespace Drasario.Core.Localization
{
    /// <summary>
    /// Chooses between the abbreviated and the spelled out form of a unit.
    /// </summary>
    public enum UnitTextLength
    {
        Short,  // bhp, km/h, €, $, s, min ...
        Long    // horsepower, km/h, euros, dollars, seconds, minutes ...
    }
}
