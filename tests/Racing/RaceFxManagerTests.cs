using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.RacingLine;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Racing
{
    /// <summary>
    /// The race FX managers of a scene: each registers on Awake, ordered by specialization level;
    /// the vehicles' FX, wheel textures and racing line read them through the static lookups.
    /// </summary>
    [Collection("Engine")]
    public class RaceFxManagerTests
    {
        private static RaceFxManager Spawn(int level, RacingLineDrawOptions options, bool dirtyTexture)
        {
            var gameObject = new GameObject("RaceFxManager" + level);
            gameObject.SetActive(false);
            RaceFxManager manager = gameObject.AddComponent<RaceFxManager>();
            manager.SpecializationLevel = level;
            manager.RacingLineDrawOptions = options;
            manager.WheelDirtyTexture = dirtyTexture;
            gameObject.SetActive(true);
            return manager;
        }

        [Fact]
        public void MostSpecializedManagerLeadsAndLessSpecializedFillTheGaps()
        {
            Engine.Reset();
            var generalOptions = ScriptableObject.CreateInstance<RacingLineDrawOptions>();
            RaceFxManager general = Spawn(1, generalOptions, true);
            RaceFxManager specialized = Spawn(3, null, false);
            try
            {
                Assert.Same(specialized, RaceFxManager.GetMostSpecialized());
                // The specialized manager has no racing line options: the general one's are used.
                Assert.Same(generalOptions, RaceFxManager.GetRacingLineDrawOptions());
                // The dirty wheel texture flag comes from the least specialized manager.
                Assert.True(RaceFxManager.GetWheelDirtyTextureEnable());
            }
            finally
            {
                Object.DestroyImmediate(specialized.gameObject);
                Object.DestroyImmediate(general.gameObject);
            }
            Assert.Null(RaceFxManager.GetMostSpecialized());
            Assert.Null(RaceFxManager.GetRacingLineDrawOptions());
        }
    }
}
