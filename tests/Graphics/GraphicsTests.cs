/*
 * Checks that a begin-async graphics module, created on a pool that is then disposed and given its
 * main buffer again, still executes with success and outputs a command-buffer entry marked
 * invalid.
 */
using Drasario.Graphics;
using Drasario.Common.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Drasario.Tests.Graphics
{
    public class GraphicsTests
    {
        [Fact]
        public void BeginAsyncPassesThroughWhenItsPooledBufferIsGone()
        {
            var pool = CommandBufferDataPool.Create(4);
            CommandBufferDataPool.RegisterCommandBuffer(ref pool, "_MainCommandBuffer");
            var module = ScriptableObject.CreateInstance<BeginAsyncModule>();
            Assert.True(module.Create(ref pool, (UserQualityTags)null));

            // The pool is disposed and its main buffer registered again, while the module keeps its old slot.
            CommandBufferDataPool.Dispose(ref pool);
            var moduleParams = GraphicsModuleParams.Default;
            moduleParams.mainCommandBuffer = CommandBufferDataPool.RegisterCommandBuffer(ref pool, "_MainCommandBuffer");

            // The input and output arrays are sized from the module's own counts and filled by the
            // module, so the test assumes nothing about how many it declares; Allocator.Temp
            // arrays need no disposal here.
            var inputDescs = new NativeArray<GraphicsDataDescription>(module.InputCount, Allocator.Temp);
            var outputTypes = new NativeArray<GraphicsDataType>(module.OutputCount, Allocator.Temp);
            module.GetInputTypes(ref inputDescs);
            module.GetOutputTypes(ref outputTypes);
            var inputs = new GraphicsData[module.InputCount];
            var outputs = new GraphicsData[module.OutputCount];
            var context = new ScriptableRenderContext();
            var cullingParams = new GraphicsCullingParams();

            var result = module.Execute(ref context, ref cullingParams, pool, ref moduleParams, inputs, ref outputs, inputDescs, outputTypes);

            // Success together with an invalid command-buffer output shows that execute passed
            // through rather than failing on the old slot.
            Assert.Equal(IGraphicsModule.ValidationResult.Success, result);
            Assert.Equal(GraphicsDataType.CommandBuffer, outputs[0].type);
            Assert.False(outputs[0].valid);
        }
    }
}
