/*
 * Checks that BlobAssetManager finds a registrar registered again after Clear, and that
 * NoAllocStringHelper.FormatNumber writes a one-decimal number into a preallocated string.
 */
using Drasario.Ai.DOTS;
using Drasario.Core.DOTS;
using Drasario.Core.UI;
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    [Collection("Engine")]
    public class CoreRulesTests
    {
        [Fact]
        public void RegistrarRegisteredAfterClearIsFound()
        {
            Engine.Reset();
            var manager = new GameObject("Blobs").AddComponent<BlobAssetManager>();
            var settings = new PathFollowingSettings();
            manager.Register(settings);

            manager.Clear();
            manager.Register(settings);

            Assert.True(manager.TryGetBlobAssetReference(200, out BlobAssetReference<SteeringTargetSettingsBlob> _));
            // The final Clear empties the manager again after the check.
            manager.Clear();
        }

        [Fact]
        public void FormattedNumberKeepsItsDecimal()
        {
            // Three spaces, exactly the length of 1.3 printed with one decimal, because the string
            // is filled in place through ref.
            string text = new string(' ', 3);

            NoAllocStringHelper.FormatNumber(ref text, 1.3f, 1);

            Assert.Equal("1.3", text);
        }
    }
}
