using Drasario.DOTS;
using Unity.Entities;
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
        private struct ScaleBlob
        {
            public int Id;
            public BlobArray<float> Scales;
        }

        private sealed class ScaleSettings : IBlobifiable<ScaleBlob>
        {
            public int Builds;
            public float[] Scales;

            public void BuildBlob(ref BlobBuilder blobBuilder, in BlobifiableInfo blobifiableInfo)
            {
                Builds++;
                ref ScaleBlob root = ref blobBuilder.ConstructRoot<ScaleBlob>();
                root.Id = blobifiableInfo.Id;
                var scales = blobBuilder.Allocate(ref root.Scales, Scales.Length);
                for (int i = 0; i < Scales.Length; i++) scales[i] = Scales[i];
            }
        }

        [Fact]
        public void RegisteredSettingsBuildTheirBlobOnceAndAreFoundById()
        {
            using var database = new BlobAssetDatabase();
            var settings = new ScaleSettings { Scales = new[] { 0.5f, 2f } };
            Assert.True(BlobifiableHelpers.TryAdd<ScaleBlob>(7, 1, settings, database));

            Assert.True(database.TryGetBlobAssetReference(7, 1, out BlobAssetReference<ScaleBlob> first));
            Assert.True(database.TryGetBlobAssetReference(7, 1, out BlobAssetReference<ScaleBlob> second));

            Assert.Equal(1, settings.Builds);
            Assert.Equal(7, first.Value.Id);
            Assert.Equal(2f, second.Value.Scales[1]);
            Assert.False(database.TryGetBlobAssetReference(BlobifiableInfo.CreateBlobifiableInfo<ScaleBlob>(7, 2), out BlobAssetReference<ScaleBlob> _, logSearchFail: false));
        }

        [Fact]
        public void SecondRegistrationUnderTheSameInfoKeepsTheFirst()
        {
            using var database = new BlobAssetDatabase();
            var first = new ScaleSettings { Scales = new[] { 1f } };
            var second = new ScaleSettings { Scales = new[] { 3f } };

            Assert.True(database.TryRegisterBlobifiable<ScaleBlob>(4, 0, first));
            Assert.False(database.TryRegisterBlobifiable<ScaleBlob>(4, 0, second));
            Assert.True(database.TryGetBlobAssetReference(4, 0, out BlobAssetReference<ScaleBlob> blob));

            Assert.Equal(1f, blob.Value.Scales[0]);
            Assert.Equal(1, database.Size);
        }
    }
}
