/*
 * Places models that keep their own shape and follow the block's deformation only at their pivot.
 * For each model, the pivot point and two probe points one unit up and one unit forward are pushed
 * through the block's vertex deformer, and the deformed points give a new orientation. The
 * abstract Deform overload then receives the resulting block-relative position, rotation and
 * scale, and subclasses decide what to build from that placement.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Unity.Collections;
using UnityEngine;
using Application = UnityEngine.Application;

namespace Drasario.TrackNetwork
{
    public abstract class PivotDeformer : BlockDeformer
    {
        public abstract void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale);

        /// <summary>
        /// Uses the third column as forward and the second as up, so the translation column is
        /// ignored.
        /// </summary>
        public static Quaternion QuaternionFromMatrix(Matrix4x4 m)
        {
            return Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
        }
        /// <summary>
        /// The first model's NotDeformable decides the path for the whole array. Deformable models
        /// go through the vertex deformer data for this deformer's part; otherwise each point is
        /// multiplied by the block's model matrix, adjusted by AddPosition with the negated block
        /// position.
        /// </summary>
        public void DeformVertices(VerticesDeformerCache verticesDeformer, ref NativeArray<Vector3> vertices, int length)
        {
            if (!Models[0].NotDeformable)
            {
                verticesDeformer.Data.Deform(ref vertices, length, Part, false, true, false, false);
            }
            else
            {
                var matrix = BlockGraphUpdater.GetModelLocalToWorld(Block);
                matrix.AddPosition(-Block.Transform.position);
                for (var i = 0; i < length; i++)
                {
                    vertices[i] = matrix.MultiplyPoint(vertices[i]);
                }
            }
        }

        /// <summary>
        /// Runs in a single step, since the only yield is the early exit for an empty model list.
        /// The three temporary native arrays hold one point per model and are disposed at the end.
        /// </summary>
        public override IEnumerator Deform(bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            var models = Models;

            if (models.Count == 0)
            {
                yield break;
            }

            int length = models.Count;

            var crosspoints = new NativeArray<Vector3>(length, Allocator.Temp);
            var crosspoint2s = new NativeArray<Vector3>(length, Allocator.Temp);
            var crosspoint3s = new NativeArray<Vector3>(length, Allocator.Temp);

            for (int i = 0; i < length; i++)
            {
                var localToWorldMatrix = GetLocalToWorldMatrix(models[i]);

                var center = (Vector3)localToWorldMatrix.GetColumn(3);
                crosspoints[i] = center;
                crosspoint2s[i] = center + Vector3.up;
                crosspoint3s[i] = center + Vector3.forward;
            }

            var verticesDeformer = Block.GetVerticesDeformer(Location);

            verticesDeformer.Data.SetTransform(Matrix4x4.identity, -Block.Transform.position);

            DeformVertices(verticesDeformer, ref crosspoints, length);
            DeformVertices(verticesDeformer, ref crosspoint2s, length);
            DeformVertices(verticesDeformer, ref crosspoint3s, length);

            {
                int modelCount = Models.Count;
                for (int i = 0; i < modelCount; i++)
                {
                    var model = Models[i];
                    var crosspoint = crosspoints[i];
                    var crosspoint2 = crosspoint2s[i];
                    var crosspoint3 = crosspoint3s[i];
                    // Example: with the pivot deformed to (0,0,0), the forward probe to (0,0.2,1)
                    // and the up probe to (0,1,0), forward is about (0,0.196,0.981). right =
                    // forward × up normalizes to (-1,0,0), and nnormal = up × right gives (0,0,1),
                    // so the facing stays level even though the surface slopes.
                    var forward = (crosspoint3 - crosspoint).normalized;
                    // LockY keeps the model upright however the up probe moved.
                    var up = model.LockY ? Vector3.up : (crosspoint2 - crosspoint).normalized;

                    var right = Vector3.Cross(forward, up).normalized;
                    var nnormal = Vector3.Cross(up, right).normalized;

                    var localMatrix = GetLocalToWorldMatrix(model);
                    // The deformed frame is applied on top of the model's own rotation; scale
                    // comes unchanged from the model matrix.
                    var rotation = Quaternion.LookRotation(nnormal, up) * localMatrix.GetRotation();
                    var scale = localMatrix.GetScale();
                    // Water-locked models are raised 100 units and cast down onto the water layer,
                    // and a model with no water below is skipped and gets no instance. The cast
                    // adds the block's world position because crosspoint is block-relative, and
                    // the hit height is converted back by subtracting the block's world y.
                    if (model.LocWater)
                    {
                        crosspoint.y += 100;
                        if (!UnityEngine.Physics.Raycast(crosspoint + Block.Transform.position, Vector3.down, out var hitInfo, float.PositiveInfinity, TrackMeshColliders.WaterLayerMask))
                            continue;

                        crosspoint.y = hitInfo.point.y - Block.Transform.position.y;
                    }
                    Deform(model, crosspoint, rotation, scale);
                }
            }

            crosspoints.Dispose();
            crosspoint2s.Dispose();
            crosspoint3s.Dispose();
        }
    }
}
