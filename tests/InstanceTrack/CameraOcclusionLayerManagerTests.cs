/*
 * Checks that, once a frame has run, the occlusion manager copies its settings' layer cull
 * distances onto its target camera and turns on spherical culling.
 */
using Drasario.InstanceTrack;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.InstanceTrack
{
    [Collection("Engine")]
    public class CameraOcclusionLayerManagerTests
    {
        [Fact]
        public void StartGivesTheCameraTheLayerCullDistancesOfTheSettings()
        {
            Engine.Reset();
            Camera camera = null;
            // The objects are made inside Engine.Build so the next frame starts them with their
            // fields set. Layer 8 gets 150, and an unset layer such as 0 stays at 0.
            Engine.Build(() =>
            {
                camera = new GameObject("Camera").AddComponent<Camera>();
                var settings = ScriptableObject.CreateInstance<LayerCullDistanceSettings>();
                settings.LayerCullDistances[8] = 150f;
                var manager = new GameObject("Occlusion").AddComponent<CameraOcclusionLayerManager>();
                manager.Target = camera;
                manager.cullDistanceSettings = settings;
            });
            Engine.RunFrame();

            Assert.True(camera.layerCullSpherical);
            Assert.Equal(150f, camera.layerCullDistances[8]);
            Assert.Equal(0f, camera.layerCullDistances[0]);
        }
    }
}
