/*
 * Tests the marker preview mesh builder. The ref overload writes into a mesh that the caller
 * creates. A reversed direction arrow placed before the first marker wraps around to the far end
 * of the track.
 */
using Drasario.TrackNetwork;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.TrackNetwork
{
    public class MarkerPreviewMeshTests
    {
        [Fact]
        public void RefOverloadFillsTheCallersMesh()
        {
            var preview = new MarkerPreviewMesh(new[] { 0.2f, 0.6f }, true, false, 5f, 10f);

            var mesh = new Mesh();
            preview.CreateMarkerMesh(ref mesh);

            // Eight vertices for the two marker times given.
            Assert.Equal(8, mesh.vertices.Length);
        }

        [Fact]
        public void ReversedArrowBeforeTheFirstMarkerWrapsToTheTrackEnd()
        {
            // A straight 100 m road, one step every 10 m, times 0 to 1.
            var vertices = new Vector3[22];
            var times = new float[11];
            for (int i = 0; i <= 10; i++)
            {
                // Each step adds a left and right vertex 10 m apart, centred on the road line
                // along z.
                vertices[2 * i] = new Vector3(-5f, 0f, 10f * i);
                vertices[2 * i + 1] = new Vector3(5f, 0f, 10f * i);
                // Time rises by 0.1 each 10 m step, so time 0.6 sits at z = 60.
                times[i] = i / 10f;
            }
            var preview = new MarkerPreviewMesh(new[] { 0.1f }, true, true, 5f, 5f);

            // The arrow is 50 m (0.5) before the start at 0.1, so it wraps to 0.6, 60 m along.
            preview.TryIntegrateMarker(vertices, times);
            var mesh = preview.CreateDirectionMarkerMesh();

            // The centre z of the bounds gives the arrow's position along the road, checked to
            // three decimal places.
            Assert.Equal(60f, mesh.bounds.center.z, 3);
        }
    }
}
