using Drasario.GCU3.Factory;

namespace Drasario.GCU3.Sensors
{
    // Don't remove that class it's usefull to generate a dedicated factory for each third party system
    public sealed class SensorsFactory : IFactory<ISensorAsset, ISensor>
    {
    }
}
