using Drasario.GCU3.Sensors;
using Drasario.GCU3.Sensors.Attributes;
using UnityEngine;
using UnityEngine.StandIn;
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

        /// <summary>A damped sensor with its asset's default, infinite acceleration (its speed reached at once), read on a frame
        /// when no time passes (the game paused: time scale 0) while its input moves, keeps a number and follows its input
        /// again once time runs.</summary>
        [Fact]
        public void Damped_sensor_read_while_paused_keeps_a_number()
        {
            Engine.Reset();
            RegisterForAssetAttribute.Initialize();
            Drasario.GCU3.Factory.IFactory<ISensorAsset, ISensor>.RegisterFactoryAssociation<StepAsset, Step>();
            var car = new GameObject("Car").AddComponent<Car>();
            car.OnBeforeModulesCreated();
            var module = new SensorsActorModule(car);
            car.AddModule(module);
            ISensor sensor = module.RetrieveSensor((ISensorAsset)Drasario.Player.SceneFile.Asset(typeof(DampedSensorAsset).FullName,
                ("_inputSensorAsset", ScriptableObject.CreateInstance<StepAsset>())));
            Step.Value = 0f;
            Assert.Equal(0f, sensor.RetrieveValue());

            Step.Value = 5f;
            Time.timeScale = 0f;
            Engine.RunFrames(1);
            float paused = sensor.RetrieveValue();
            Time.timeScale = 1f;
            Engine.RunFrames(1);

            Assert.Equal(0f, paused);
            Assert.InRange(sensor.RetrieveValue(), 0.01f, 5f);
            module.Delete();
        }

        /// <summary>The player's car deleted before any update (its distance sensor never read) keeps the engine distance
        /// its save had.</summary>
        [Fact]
        public void Player_car_deleted_before_any_update_keeps_its_saved_engine_distance()
        {
            RegisterForAssetAttribute.Initialize();
            var car = new GameObject("Car").AddComponent<Drasario.Racing.Actor.VehicleActor.VehicleActor>();
            var saveData = new Drasario.GCU3.Vehicle.GCU3VehicleSaveData { EngineDistance = 5000f };
            Drasario.Player.SceneFile.Set(car, ("_saveData", saveData));
            car.OnBeforeModulesCreated();
            car.AddModule(new SensorsActorModule(car));
            var data = new Drasario.GCU3.Actor.GCU3VehicleActorDataModule(car, true);
            car.AddModule(data);

            data.PreloadInitialize();
            data.Delete();

            Assert.Equal(5000f, saveData.EngineDistance);
            Object.DestroyImmediate(car.gameObject);
        }

        private sealed class Car : Drasario.Game.Actor.IActor { }

        private sealed class StepAsset : ScriptableSensorAsset { }

        /// <summary>An input sensor reading the value the test sets.</summary>
        private sealed class Step : ISensor
        {
            public static float Value;
            public void Setup(ISensorAsset sensorAsset, Drasario.Game.Actor.IActor actor) { }
            public float RetrieveValue() => Value;
            public void Dispose() { }
        }
    }
}
