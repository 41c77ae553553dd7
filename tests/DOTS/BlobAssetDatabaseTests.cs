/*
 * Exercises BlobAssetDatabase through PathFollowingSettings, whose blob type is
 * SteeringTargetSettingsBlob. The tests cover registering, looking the blob up by its two keys,
 * and refusing a second entry under the same keys. Each test owns its database in a using
 * declaration, so the database is disposed when the test ends.
 */
using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.DOTS
{
    /// <summary>
    /// The blob asset database (filled at boot by BlobAssetBootStep): a registered blobifiable
    /// builds its blob on the first request, later requests reuse it, and a second registration
    /// under the same info is refused.
    /// </summary>
    [Collection("Engine")]
    public class BlobAssetDatabaseTests
    {
        [Fact]
        public void RegisteredSettingsBuildTheirBlobOnceAndAreFoundById()
        {
            using var database = new BlobAssetDatabase();
            // Registering does not hand back a blob; the lookups below retrieve it with the keys
            // 200 and 0.
            new PathFollowingSettings().RegisterToDatabase(database);

            Assert.True(database.TryGetBlobAssetReference(200, 0, out BlobAssetReference<SteeringTargetSettingsBlob> first));
            Assert.True(database.TryGetBlobAssetReference(200, 0, out BlobAssetReference<SteeringTargetSettingsBlob> second));

            // Both lookups return the same blob reference, so the second lookup reused the blob
            // instead of building a new one.
            Assert.True(first == second);
            // A new PathFollowingSettings gives a distanceInterval of (8, 15).
            Assert.Equal(new float2(8f, 15f), first.Value.distanceInterval);
            // The same first key with 1 as the second key finds nothing. logSearchFail is set to
            // false for this expected miss.
            Assert.False(database.TryGetBlobAssetReference(BlobifiableInfo.CreateBlobifiableInfo<SteeringTargetSettingsBlob>(200, 1), out BlobAssetReference<SteeringTargetSettingsBlob> _, logSearchFail: false));
        }

        [Fact]
        public void SecondRegistrationUnderTheSameInfoKeepsTheFirst()
        {
            using var database = new BlobAssetDatabase();
            var first = new PathFollowingSettings();
            var second = new PathFollowingSettings();
            // The second settings get an interval of (1, 2), so the test can tell which of the two
            // registrations the database kept.
            typeof(PathFollowingSettings).GetField("_targetDistanceInterval", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(second, new Vector2(1f, 2f));

            Assert.True(BlobifiableHelpers.TryAdd<SteeringTargetSettingsBlob>(first, database));
            Assert.False(BlobifiableHelpers.TryAdd<SteeringTargetSettingsBlob>(second, database));
            Assert.True(database.TryGetBlobAssetReference(200, 0, out BlobAssetReference<SteeringTargetSettingsBlob> blob));

            Assert.Equal(new float2(8f, 15f), blob.Value.distanceInterval);
            // The refused entry adds nothing: the database holds one blob, with the first
            // settings' (8, 15).
            Assert.Equal(1, database.Size);
        }
    }
}
