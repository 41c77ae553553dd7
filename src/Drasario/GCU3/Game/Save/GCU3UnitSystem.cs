namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// Target Unit for UI function could be Metric or Imperial
    /// </summary>
    public enum GCU3UnitSystem { Metric, Imperial }
}
