/*
 * Exercises small helpers from Drasario.Common, each test building its own inputs and checking one
 * rule. The rules cover how often values repeat, how requested sizes round, which implementing
 * type gets created, and what survives submesh extraction or mesh merging. Others check what
 * removal deletes and raises, whether an obscured vector keeps its values, and what fill or signed
 * angle a utility returns. The mesh test disposes the native arrays it allocates before it ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Drasario.Common;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Common
{
    public class CommonRulesTests
    {
        [Fact]
        public void ShuffleBagHandsOutEachValueOncePerCycle()
        {
            // Three values make one cycle: the first three draws are 1, 2 and 3 in some order.
            // Cycles stays 0 until the fourth draw starts the next cycle and makes it 1.
            var bag = new ShuffleBag<int>(new[] { 1, 2, 3 });
            int[] firstCycle = { bag.GetNext(), bag.GetNext(), bag.GetNext() };

            Assert.Equal(new[] { 1, 2, 3 }, firstCycle.OrderBy(v => v));
            Assert.Equal(0, bag.Cycles);
            bag.GetNext();
            Assert.Equal(1, bag.Cycles);
        }

        [Fact]
        public void ComputeBufferPoolRoundsSizesUpAndHandsBackAStoredBuffer()
        {
            var pool = new ComputeBufferPool();
            // A request for 300 elements gets a buffer of 512. Once stored, that buffer covers a
            // later request for 200 and is handed back instead of a new one.
            ComputeBuffer first = pool.New(300, 16, ComputeBufferType.Default);
            Assert.Equal(512, first.count);

            pool.Store(first);
            ComputeBuffer again = pool.New(200, 16, ComputeBufferType.Default);

            Assert.Same(first, again);
            pool.Clear();
        }

        /// <summary>
        /// GameProxy derives from BaseProxy, so the two implementers lie on one line of inheritance
        /// and GameProxy is the most specialized.
        /// </summary>
        public interface ISpecializedProxy : IProjectProxy { }
        public class BaseProxy : ISpecializedProxy { }
        public class GameProxy : BaseProxy { }

        /// <summary>
        /// Neither implementer derives from the other, so none is most specialized and Create
        /// throws AmbiguousMatchException.
        /// </summary>
        public interface ISplitProxy : IProjectProxy { }
        public class FirstSplitProxy : ISplitProxy { }
        public class SecondSplitProxy : ISplitProxy { }

        [Fact]
        public void ProxyActivatorCreatesTheMostSpecializedProxyAndRefusesTwoHierarchies()
        {
            Assert.IsType<GameProxy>(ProxyActivator.Create<ISpecializedProxy>(typeof(ISpecializedProxy)));
            Assert.Throws<AmbiguousMatchException>(() => ProxyActivator.Create<ISplitProxy>(typeof(ISplitProxy)));
        }

        [Fact]
        public void SubmeshExtractionKeepsTheBindPoseOfEveryBone()
        {
            // Four vertices and two bind poses. Submesh 1 uses indices 1, 2 and 3, so extracting
            // it leaves three vertices but must still keep both bind poses.
            var meshData = new MeshData();
            meshData.vertexCount = 4;
            meshData.vertices = new NativeArray<Vector3>(4, Allocator.Persistent);
            meshData.normals = new NativeArray<Vector3>(4, Allocator.Persistent);
            meshData.uv = new NativeArray<Vector2>(4, Allocator.Persistent);
            meshData.uv2 = new NativeArray<Vector2>(4, Allocator.Persistent);
            meshData.bindposes = new[] { Matrix4x4.identity, Matrix4x4.Translate(Vector3.up) };
            meshData.boneWeights = new BoneWeight[4];
            meshData.subMeshes = new NativeArray<NativeArray<int>>(2, Allocator.Persistent);
            meshData.subMeshes[0] = new NativeArray<int>(new[] { 0, 1, 2 }, Allocator.Persistent);
            meshData.subMeshes[1] = new NativeArray<int>(new[] { 1, 2, 3 }, Allocator.Persistent);

            var combine = new MeshCombineData();
            new MemoryOptimizedSubmeshCombineDataExtractor().Extract(meshData, 1, Matrix4x4.identity, Vector4.zero, ref combine);

            Assert.Equal(3, combine.data.vertexCount);
            Assert.Equal(meshData.bindposes, combine.data.bindposes);
            combine.data.Dispose();
            meshData.Dispose();
        }

        [Fact]
        public void MergeOperationKeepsRenderersOfDifferentLightmapsApart()
        {
            // Both parts share one mesh and one material and differ only in lightmapIndex, 0 and
            // 1, so the two merge groups come from the lightmap alone.
            var root = new GameObject("Root");
            var material = new Material((Shader)null);
            var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
            var objects = new List<GameObject>();
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject("Part" + i);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.lightmapIndex = i;
                objects.Add(go);
            }

            var operation = new MergeMeshesOperation(root, objects);

            Assert.Equal(2, operation.MergeGroupCount);
        }

        /// <summary>
        /// Counts its own Delete calls; Drop marks the entries that the RemoveAll predicate picks.
        /// </summary>
        class CountedParameters : IPreventerParameters
        {
            public bool Drop;
            public int Deletes;
            public override void Delete() { Deletes++; }
        }

        [Fact]
        public void PreventerRemoveAllDeletesTheParametersAndRaisesChanged()
        {
            var preventer = new PreventerWithParameters<string, CountedParameters>();
            var dropped = new CountedParameters { Drop = true };
            preventer.Add("kept", new CountedParameters());
            preventer.Add("dropped", dropped);
            int changes = 0;
            // The handler is subscribed after both Add calls, so their changes are not counted and
            // the one expected change comes from RemoveAll.
            preventer.ChangedEvent += () => changes++;

            preventer.RemoveAll(p => p.Drop);

            Assert.False(preventer.Contains("dropped"));
            Assert.Equal(1, dropped.Deletes);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void PreventerStaysUsableAfterDelete()
        {
            var preventer = new PreventerWithParameters<string, CountedParameters>();
            preventer.Add("a", new CountedParameters());

            // After Delete the preventer is empty, yet it still accepts and finds a new entry.
            preventer.Delete();

            Assert.True(preventer.IsEmpty());
            preventer.Add("b", new CountedParameters());
            Assert.True(preventer.Contains("b"));
        }

        [Fact]
        public void ObscuredVector3ReadsBackAComponentSetAfterANewKey()
        {
            var vector = new DtdObscuredVector3(1f, 2f, 3f);
            // The key is changed before the components are set. Setting x by property and y by
            // index 1 must still leave z reading back as 3.
            vector.RandomizeCryptoKey();

            vector.x = 5f;
            vector[1] = 6f;

            Assert.Equal(new Vector3(5f, 6f, 3f), (Vector3)vector);
        }

        [Fact]
        public void ObscuredVector3EqualsAnotherHoldingTheSameValue()
        {
            var vector = new DtdObscuredVector3(1f, 2f, 3f);

            // The vector must equal itself and also a separately built vector holding the same
            // components.
            Assert.True(vector.Equals(vector));
            Assert.True(vector.Equals(new DtdObscuredVector3(1f, 2f, 3f)));
        }

        [Fact]
        public void MemSetFillsEveryElementOfAnIntArray()
        {
            // Every one of the 100 elements must become 7.
            var array = new int[100];

            Utils.MemSet(array, 7);

            Assert.All(array, v => Assert.Equal(7, v));
        }

        [Fact]
        public void SignedAngleAcrossTheNegativeXAxisIsTheSmallOne()
        {
            // Unit vectors at 170° and -170° are 20° apart across the negative x axis, so the
            // expected result is a positive 20 rather than 340.
            Vector2 a = new Vector2(Mathf.Cos(170f * Mathf.Deg2Rad), Mathf.Sin(170f * Mathf.Deg2Rad));
            Vector2 b = new Vector2(Mathf.Cos(-170f * Mathf.Deg2Rad), Mathf.Sin(-170f * Mathf.Deg2Rad));

            Assert.Equal(20f, Vector2Extensions.GetSignedAngle(a, b), 3);
        }
    }
}
