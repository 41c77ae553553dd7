using System.Reflection;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackNetwork;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.TrackNetwork
{
    public class TrackStreamingElapsedTimeTests
    {
        [Fact]
        public void SynchronousDeformNeverYieldsButAnExhaustedBudgetYieldsOnce()
        {
            // The editor/model path deforms with a synchronous budget: no frame is given back.
            var synchronous = new TrackStreamingElapsedTime(0f, true);
            Assert.False(synchronous.CheckYield().MoveNext());

            // Streaming with a spent budget gives one frame back, then goes on.
            var streaming = new TrackStreamingElapsedTime(0f, false);
            var check = streaming.CheckYield();
            Assert.True(check.MoveNext());
            Assert.False(check.MoveNext());
        }

        // A fast-mode deform runs later on a task: the shared deformer set to the next model's
        // offset meanwhile does not move the model already launched.
        [Fact]
        public void FastDeformKeepsTheTransformItWasLaunchedWith()
        {
            var cache = new VerticesDeformerCache();
            cache.Data.zSize = 10f;
            cache.Data.vertex0WidthRatio = 1f;
            cache.Data.bezier = new CubicBezier(Vector3.zero, new Vector3(0f, 0f, 3f), new Vector3(0f, 0f, 7f), new Vector3(0f, 0f, 10f));
            cache.Data.SetTransform(Matrix4x4.identity, Vector3.zero);
            // Large UV sets keep the task copying before it reads the deformer.
            var mesh = new MeshData { vertices = new NativeArray<Vector3>(1 << 18, Allocator.Persistent) };
            mesh.uv = mesh.uv2 = mesh.uv3 = new NativeArray<Vector2>(1 << 18, Allocator.Persistent);
            var deformer = new MeshesRendererDeformer { Context = new DeformContext() };

            var task = (Task<MeshData>)typeof(MeshesRendererDeformer).GetMethod("LaunchDeformAsync", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(deformer, new object[] { null, cache, mesh, new MeshData(), false, false, false, false, DeformPart.Road, true });
            cache.Data.SetTransform(Matrix4x4.identity, new Vector3(100f, 0f, 0f));

            Assert.Equal(0f, task.Result.vertices[0].x);
            task.Result.Dispose();
            mesh.vertices.Dispose();
            mesh.uv.Dispose();
        }
    }
}
