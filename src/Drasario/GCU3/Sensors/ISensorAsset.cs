namespace Drasario.GCU3.Sensors
{
    /// <summary>
    /// Settings asset of a sensor: the factory picks the sensor class registered for the asset's
    /// type (<see cref="Attributes.RegisterForAssetAttribute"/>), and an actor keeps one sensor per asset.
    /// </summary>
    public interface ISensorAsset
    {
    }
}
