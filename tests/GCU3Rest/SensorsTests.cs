using Drasario.GCU3.Sensors;
using Drasario.GCU3.Sensors.Attributes;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.GCU3Rest
{
    [Collection("Engine")]
    public class SensorsTests
    {
        [Fact]
        public void Registered_sensor_is_made_for_its_asset_and_kept_per_asset()
        {
            RegisterForAssetAttribute.Initialize();
            var module = new SensorsActorModule(null);
            var asset = ScriptableObject.CreateInstance<CurrentTimeSensorAsset>();

            var sensor = module.RetrieveSensor(asset);

            Assert.IsType<CurrentTimeSensor>(sensor);
            Assert.Same(sensor, module.RetrieveSensor(asset));
            // The asset's unit defaults to ticks: the sensor reads the wall clock.
            Assert.InRange(sensor.RetrieveValue(), (float)System.DateTime.Now.AddMinutes(-1).Ticks, (float)System.DateTime.Now.AddMinutes(1).Ticks);
            module.Delete();
        }
    }
}
