/*
 * Bends straight model vertices along one road block's cubic Bezier curve, and moves the block's
 * shape from the values at its source node to those at its target node: road width ratio, road
 * side width ratio and roll angle. CreateSync or CreateAsync fills every field from a Block, its
 * bounds and its two nodes. SetTransform then sets the matrix that maps model space to (x, y,
 * time), where time is z divided by the block length. Each batch method sends every vertex through
 * that matrix, calls a per-point method to reshape x, roll, and place the point in a curve frame,
 * and writes the result. Normals and tangents are found again by deforming a probe point set 10
 * units along them. Create resets the transform, so SetTransform must come after it.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using System.Runtime.CompilerServices;
using Drasario.RoadGraph;
using Drasario.Common;
using Unity.Jobs;
namespace Drasario.TrackNetwork
{
  /// <summary>
  /// A value type. Every copy carries its own curve data and its own bezierMatrix scratch field.
  /// The per-point Deform methods rewrite bezierMatrix on whatever instance they are called on, so
  /// a value being used for deforming should not be shared by two callers at the same time.
  /// </summary>
  public struct VerticesDeformer
  {
    /// <summary>
    /// Block local length. ComputeMatrix divides z by it, so it must be non-zero before
    /// SetTransform is called.
    /// </summary>
    public float zSize;
    /// <summary>
    /// Model-to-curve-space matrix built by ComputeMatrix. CreateCommon resets it to identity.
    /// </summary>
    public Matrix4x4 transform;
    /// <summary>
    /// Offset added to the frame position in both ComputeBezierMatrix and
    /// ComputeSmoothBezierMatrix.
    /// </summary>
    public Vector3 translation;
    /// <summary>
    /// Second curve that geometry far from the road edge moves toward; see
    /// ComputeSmoothBezierMatrix.
    /// </summary>
    public CubicBezier smoothBezier;
    public CubicBezier bezier;
    /// <summary>
    /// Scratch frame, rebuilt before each point is mapped. Its value only has meaning right after a
    /// per-point Deform call.
    /// </summary>
    public Matrix4x4 bezierMatrix;
    /// <summary>
    /// Roll at the source node, used as radians by Mathf.Sin and Mathf.Cos. twistLength is the
    /// target roll minus this value, so twist0 + twistLength * time moves linearly to the target
    /// roll at time 1.
    /// </summary>
    public float twist0;
    public float twistLength;
    /// <summary>
    /// Road width multiplier at the source node. The Length field is the target ratio minus this
    /// one, so the pair is read with the same linear pattern as the roll.
    /// </summary>
    public float vertex0WidthRatio;
    public float vertexWidthRatioLength;
    /// <summary>
    /// Road side width multiplier for the chosen side at the source node. The Length field is its
    /// change up to the target node.
    /// </summary>
    public float roadSideRatio0;
    public float roadSideRatioLength;
    /// <summary>
    /// Undeformed x of the road edge on the chosen side: min.x of the road bounds for Left, max.x
    /// for Right. The road side methods subtract it to get each vertex's offset from that edge.
    /// </summary>
    public float roadWidth;
    /// <summary>
    /// Distance from the road edge over which ComputeSmoothBezierMatrix blends fully into
    /// smoothBezier.
    /// </summary>
    public float modelWidth0;
    public float modelWidthLength;
    /// <summary>
    /// Undeformed width of the chosen road side, taken from the block bounds.
    /// </summary>
    public float roadSideWidth;
    /// <summary>
    /// Pivot x and fixed scale used by DeformRoadTransition. CreateCommon picks them from the sign
    /// of the side's transition value.
    /// </summary>
    public float transitionWidth;
    public float transitionScale;
    /// <summary>
    /// Deformed road edge x: road0 edge x times the source width ratio. The Length field reaches
    /// road1 edge x times the target width ratio at time 1, so road sides follow the scaled road
    /// edge along the block.
    /// </summary>
    public float roadWidthTransition0;
    public float roadWidthTransitionLength;
    /// <summary>
    /// Tile road sides keep a 1-unit part that is not scaled. The scaled part is measured in units
    /// of 3.
    /// </summary>
    static private float FixedTileRoadSidePartSize = 1.0f;
    static private float ScalableTileRoadSidePartSize = 3.0f;
    /// <summary>
    /// Turns a road side ratio into the scale used for the scaled part of a tile. It returns s + (s
    /// - 1) / 3, so 1 stays 1, 2 becomes 2.333 and 0.5 becomes 0.333.
    /// </summary>
    public static float ComputeTileRoadSideScale(float roadSideScale)
    {
      return roadSideScale + ((roadSideScale - FixedTileRoadSidePartSize) / ScalableTileRoadSidePartSize);
    }

    /// <summary>
    /// Linear interpolation from startingScale at time 0 to startingScale + deltaScale at time 1.
    /// For example, 1, 0.5 and time 0.4 give 1.2.
    /// </summary>
    public static float ComputeScale(float startingScale, float deltaScale, float time)
    {
      return startingScale + deltaScale * time;
    }    

    /// <summary>
    /// Must be called after CreateSync or CreateAsync. Those reset transform and translation, and
    /// they set the zSize that ComputeMatrix divides by.
    /// </summary>
    public void SetTransform(Matrix4x4 localToWorld, Vector3 translation)
    {
      transform = ComputeMatrix(localToWorld);
      this.translation = translation;
    }

    /// <summary>
    /// Returns a new value. The receiver is not changed, and every instance field is reassigned in
    /// CreateCommon, so the result does not depend on the receiver's earlier field values.
    /// </summary>
    public VerticesDeformer CreateSync(Block block, DeformLocation location)
    {
      VerticesDeformer newVerticeDeformer = this;
      bool editorMode = TrackTools.EditorMode;
      // An empty name is passed when the block has no road sub-model.
      string roadName = block.SubBlockModels.Road == null ? string.Empty : block.SubBlockModels.Road.name;
      return CreateCommon(newVerticeDeformer, block, location, editorMode, roadName);
    }

    /// <summary>
    /// Works like CreateSync, but runs CreateCommon on a thread-pool thread through Task.Run. A
    /// lambda inside a struct method cannot capture this, so the copy and the two values it needs
    /// are taken first on the calling thread and captured instead.
    /// </summary>
    public async Task<VerticesDeformer> CreateAsync(Block block, DeformLocation location)
    {
      VerticesDeformer newVerticeDeformer = this;
      bool editorMode = TrackTools.EditorMode;
      string roadName = block.SubBlockModels.Road == null ? string.Empty : block.SubBlockModels.Road.name;
      return await Task.Run(() =>
      {
        return CreateCommon(newVerticeDeformer, block, location, editorMode, roadName);
      });
    }

    /// <summary>
    /// Fills a copy from the block. It reads bounds, curves and the source and target node values,
    /// picks the left or right edge from location, and stores each node pair as a start value plus
    /// a change, so the per-point methods can use value0 + length * time. In editor mode it also
    /// writes new bounds back onto the block, and with CreateAsync that write happens on the worker
    /// thread.
    /// </summary>
    private static VerticesDeformer CreateCommon(VerticesDeformer newVerticeDeformer, Block block, DeformLocation location, bool editorMode, string roadName)
    {
      VerticesDeformer verticeDeformer;
      int transition;
      float road1X;
      float roadX;
      BlockBounds bounds;

      // Editor mode recomputes the bounds from the road model named roadName and stores them on
      // the block. Otherwise the bounds already stored on the block are used as they are.
      if (editorMode)
      {
        bounds = new BlockBounds();
        bounds.ComputeBound(block, roadName);
        block.Bounds = bounds;
      }
      else
      {
        bounds = block.Bounds;
      }

      RoadNode sourceNode = block.SourceNode;
      RoadNode targetNode = block.TargetNode;
      verticeDeformer = newVerticeDeformer;
      verticeDeformer.zSize = block.LocalLength;
      verticeDeformer.transform = Matrix4x4.identity;
      verticeDeformer.translation = Vector3.zero;
      verticeDeformer.bezier = block.GetBezier();
      verticeDeformer.bezierMatrix = Matrix4x4.identity;
      verticeDeformer.smoothBezier = block.GetSmoothBezier();
      verticeDeformer.twist0 = sourceNode.RollAngle;
      float twist1 = targetNode.RollAngle;
      verticeDeformer.twistLength = twist1 - verticeDeformer.twist0;
      verticeDeformer.vertex0WidthRatio = sourceNode.RoadWidthRatio;
      float roadWidthRatio = targetNode.RoadWidthRatio;
      verticeDeformer.vertexWidthRatioLength = roadWidthRatio - verticeDeformer.vertex0WidthRatio;
      float roadSideRatio1;
      float modelWidth1;
      // With no environment on the track, the blend width falls back to 250.
      float modelWidth = block.Track.Environment != null ? block.Track.Environment.ModelsMaxWidth : 250f;
      verticeDeformer.modelWidth0 = modelWidth1 = modelWidth;

      // Left uses the minimum x of each bounds box and the left side values. Every other location
      // uses the maximum x and the right side values.
      if (location == DeformLocation.Left)
      {
        transition = bounds.leftTransition;
        roadX = bounds.road0.min.x;
        road1X = bounds.road1.min.x;
        verticeDeformer.roadWidth = bounds.roadBounds.min.x;        
        verticeDeformer.roadSideRatio0 = sourceNode.LeftRoadSideWidthRatio;
        roadSideRatio1 = targetNode.LeftRoadSideWidthRatio;
        verticeDeformer.roadSideWidth = bounds.leftRoadSideWidth;
      }
      else
      {
        transition = bounds.rightTransition;
        roadX = bounds.road0.max.x;
        road1X = bounds.road1.max.x;
        verticeDeformer.roadWidth = bounds.roadBounds.max.x;        
        verticeDeformer.roadSideRatio0 = sourceNode.RightRoadSideWidthRatio;
        roadSideRatio1 = targetNode.RightRoadSideWidthRatio;
        verticeDeformer.roadSideWidth = bounds.rightRoadSideWidth;
      }

      verticeDeformer.roadSideRatioLength = roadSideRatio1 - verticeDeformer.roadSideRatio0;
      // Always 0, because `modelWidth1` and `modelWidth0` are both set from the same value above.
      verticeDeformer.modelWidthLength = modelWidth1 - verticeDeformer.modelWidth0;

      // A negative transition pivots on the road1 edge and scales by the source width ratio. Zero
      // or positive pivots on the road0 edge and scales by the target ratio.
      if (transition < 0)
      {
        verticeDeformer.transitionWidth = road1X;
        verticeDeformer.transitionScale = verticeDeformer.vertex0WidthRatio;
      }
      else
      {
        verticeDeformer.transitionWidth = roadX;
        verticeDeformer.transitionScale = roadWidthRatio;
      }

      // Example: roadX 3 with source ratio 1.5 gives 4.5. road1X 3 with target ratio 2 gives 6, so
      // the length is 1.5, and at time 0.5 the road edge sits at 4.5 + 0.75 = 5.25.
      verticeDeformer.roadWidthTransition0 = roadX * verticeDeformer.vertex0WidthRatio;
      float roadWidth1 = road1X * roadWidthRatio;
      verticeDeformer.roadWidthTransitionLength = roadWidth1 - verticeDeformer.roadWidthTransition0;


      return verticeDeformer;
    }

    /// <summary>
    /// Builds bezierMatrix from a frame that lies between the sharp and the smooth curve. The
    /// weight is how far x is from the road edge, as a fraction of the model width, clamped to
    /// 0..1. Geometry at the road edge follows bezier exactly, and geometry one model width or more
    /// away follows smoothBezier.
    /// </summary>
    private void ComputeSmoothBezierMatrix(float x, float time)
    {
      float currentModelWidth = modelWidth0 + modelWidthLength * time;
      // Example: roadWidth 4, x 129 and model width 250 give 125 / 250 = 0.5, halfway between the
      // two curves. Abs makes the weight the same on both sides of the edge.
      float smoothBlend = (x - roadWidth) / currentModelWidth;
      smoothBlend = Mathf.Abs(smoothBlend);
      smoothBlend = Mathf.Clamp01(smoothBlend);
      Vector3 smoothTangent = smoothBezier.GetTangent(time);
      Vector3 sharpTangent = bezier.GetTangent(time);
      // Tangent and position are blended linearly with the same weight. The blended tangent is not
      // normalized here before it goes to SetLookAt.
      Vector3 blendedTangent = sharpTangent + (smoothTangent - sharpTangent) * smoothBlend;
      Vector3 smoothPosition = smoothBezier.GetPosition(time);
      Vector3 sharpPosition = bezier.GetPosition(time);
      Vector3 blendedPosition = sharpPosition + (smoothPosition - sharpPosition) * smoothBlend;
      // The frame is placed at the blended curve point plus translation.
      bezierMatrix.SetLookAt(blendedTangent, blendedPosition + translation);
    }

    /// <summary>
    /// Frame taken directly from the sharp curve at time, then moved by translation. It is used by
    /// the road and road transition paths, which never blend.
    /// </summary>
    private void ComputeBezierMatrix(float time)
    {
      bezier.GetTransform(ref bezierMatrix, time);
      bezierMatrix.AddPosition(translation);
    }

    /// <summary>
    /// Returns localToWorld followed by a scale of 1 / zSize on z. After this, the transformed z of
    /// a vertex is its time along the curve. For example, zSize 20 and a transformed z of 5 give
    /// time 0.25.
    /// </summary>
    private Matrix4x4 ComputeMatrix(Matrix4x4 localToWorld)
    {
      Matrix4x4 identity = Matrix4x4.identity;
      identity.SetColumn(2, new Vector4(0.0f, 0.0f, 1f / zSize, 0.0f));
      // Order matters: the z scale is on the left, so it is applied after localToWorld. Swapping
      // the factors would scale model z before the model transform.
      localToWorld = identity * localToWorld;
      return localToWorld;
    }

    /// <summary>
    /// Moves the point by the offset that a point at (twistDistance, 0) would get when rotated by
    /// the current roll around the origin. The point's own offsets are not rotated, so the mesh is
    /// translated, not turned. Example: roll pi/2 and distance 5 give x - 5 and y + 5.
    /// </summary>
    public Vector3 Twist(Vector3 position, float time, float twistDistance)
    {
      float rollAngle = twist0 + twistLength * time;
      position.x -= (1f - Mathf.Cos(rollAngle)) * twistDistance;
      position.y += Mathf.Sin(rollAngle) * twistDistance;
      return position;
    }

    /// <summary>
    /// Rotates the point in the xy plane around the curve axis by the interpolated roll. Road and
    /// road side vertices are turned together with the road surface.
    /// </summary>
    private Vector3 TwistRoadAndRoadSide(Vector3 position, float time)
    {
      float rollAngle = twist0 + twistLength * time;
      float sin = Mathf.Sin(rollAngle);
      float cos = Mathf.Cos(rollAngle);
      float rotatedX = position.x * cos - position.y * sin;
      float rotatedY = position.x * sin + position.y * cos;
      position.x = rotatedX;
      position.y = rotatedY;
      return position;
    }

    /// <summary>
    /// Gets the frame first, because the last line reads bezierMatrix. It then scales x by the
    /// interpolated width ratio, rolls, and maps into the frame. Example: ratios 1 to 2 at time 0.5
    /// give a factor of 1.5, so x 2 becomes 3 before the roll.
    /// </summary>
    public Vector3 DeformRoad(Vector3 position, float time)
    {
      ComputeBezierMatrix(time);
      position.x *= vertex0WidthRatio + vertexWidthRatioLength * time;
      position = TwistRoadAndRoadSide(position, time);
      return bezierMatrix.MultiplyPoint(position);
    }

    /// <summary>
    /// Keeps the pivot at transitionWidth on the scaled road edge, and scales offsets from it by
    /// the fixed transitionScale. Example: pivot 3, scale 1, current ratio 1.5 and x 4 give (4 - 3)
    /// * 1 + 4.5 = 5.5.
    /// </summary>
    public Vector3 DeformRoadTransition(Vector3 position, float time)
    {
      ComputeBezierMatrix(time);
      float currentWidthRatio = vertex0WidthRatio + vertexWidthRatioLength * time;
      position.x -= transitionWidth;
      position.x *= transitionScale;
      position.x += transitionWidth * currentWidthRatio;
      position = TwistRoadAndRoadSide(position, time);
      return bezierMatrix.MultiplyPoint(position);
    }

    /// <summary>
    /// Takes the offset from the undeformed road edge, scales it by the interpolated side ratio,
    /// and adds it to the deformed road edge. Example: roadWidth 5, x 7, ratio 1.5 and edge 6 give
    /// 2 * 1.5 + 6 = 9. The frame is built from the original x, before it is changed.
    /// </summary>
    public Vector3 DeformScaleRoadSide(Vector3 position, float time)
    {
      ComputeSmoothBezierMatrix(position.x, time);
      position.x -= roadWidth;
      position.x *= roadSideRatio0 + roadSideRatioLength * time;
      position.x += roadWidthTransition0 + roadWidthTransitionLength * time;
      position = TwistRoadAndRoadSide(position, time);
      return bezierMatrix.MultiplyPoint(position);
    }

    /// <summary>
    /// Like DeformScaleRoadSide, but the offset from the road edge is not scaled, so the side keeps
    /// its width and only follows the moving edge.
    /// </summary>
    public Vector3 DeformFixeRoadSide(Vector3 position, float time)
    {
      ComputeSmoothBezierMatrix(position.x, time);
      position.x -= roadWidth;
      position.x += roadWidthTransition0 + roadWidthTransitionLength * time;
      position = TwistRoadAndRoadSide(position, time);
      return bezierMatrix.MultiplyPoint(position);
    }

    /// <summary>
    /// Like DeformScaleRoadSide, but a 1-unit part is removed before scaling and added back after
    /// it, so only the rest is stretched by the tile scale. Example: x 7, roadWidth 5, scale 2 and
    /// edge 6 give ((7 - 1 - 5) * 2 + 6) + 1 = 9.
    /// </summary>
    public Vector3 DeformTileRoadSide(Vector3 position, float startingScale, float deltaScale, float time)
    {
      // Mathf.Sign returns 1 for 0, so x = 0 is handled as the positive side.
      float sign = Mathf.Sign(position.x) * FixedTileRoadSidePartSize;
      ComputeSmoothBezierMatrix(position.x, time);
      position.x -= sign;
      position.x -= roadWidth;
      position.x *= ComputeScale(startingScale, deltaScale, time);
      position.x += roadWidthTransition0 + roadWidthTransitionLength * time;
      position.x += sign;
      position = TwistRoadAndRoadSide(position, time);
      return bezierMatrix.MultiplyPoint(position);
    }

    /// <summary>
    /// Shifts the vertex so that the undeformed outer edge (roadWidth + roadSideWidth) lands on the
    /// current outer edge. It then moves, without rotating, by the roll displacement of that outer
    /// edge. Side widths are not scaled, only moved.
    /// </summary>
    public Vector3 DeformRoadSide(Vector3 position, float time)
    {
      ComputeSmoothBezierMatrix(position.x, time);
      float roadEdgeDistance = roadWidthTransition0 + roadWidthTransitionLength * time;
      float currentRoadSideWidth = roadSideWidth * (roadSideRatio0 + roadSideRatioLength * time);
      float outerEdgeDistance = roadEdgeDistance + currentRoadSideWidth;
      float twistDistance = outerEdgeDistance;
      // Example: edge 6 and side width 2 at ratio 1.5 give an outer edge of 9. With roadWidth 5, x
      // moves by 9 - 7 = 2.
      position.x += outerEdgeDistance - (roadWidth + roadSideWidth);
      position = Twist(position, time, twistDistance);
      return bezierMatrix.MultiplyPoint(position);
    }

    /// <summary>
    /// Same computation as DeformRoadSide. The shape is moved to the current outer edge and
    /// translated by the roll, with no rotation or scaling.
    /// </summary>
    public Vector3 DeformSide(Vector3 position, float time)
    {
      ComputeSmoothBezierMatrix(position.x, time);
      float roadEdgeDistance = roadWidthTransition0 + roadWidthTransitionLength * time;
      float currentRoadSideWidth = roadSideWidth * (roadSideRatio0 + roadSideRatioLength * time);
      float outerEdgeDistance = roadEdgeDistance + currentRoadSideWidth;
      float twistDistance = outerEdgeDistance;
      position.x += outerEdgeDistance - (roadWidth + roadSideWidth);
      position = Twist(position, time, twistDistance);
      return bezierMatrix.MultiplyPoint(position);
    }

    /// <summary>
    /// Per-vertex time variant. Times come from the times array, not from vertex z. Only
    /// DeformPart.Road is handled; every other part leaves the output arrays unchanged.
    /// </summary>
    public void Deform(int length, DeformPart part, float[] times,
                       NativeArray<Vector3> inVertices,
                       NativeArray<Vector3> outVertices,
                       NativeArray<Vector3> inNormals,
                       NativeArray<Vector3> outNormals)
    {
      if (part == DeformPart.Road)
      {
        DeformRoadWithTimes(inVertices, outVertices, inNormals, outNormals, length, times);
      }
    }
    /// <summary>
    /// Deforms in place. The input is copied into a Temp array, the copy is read and the result is
    /// written back into vertices, and the copy is disposed before returning.
    /// </summary>
    public void Deform(ref NativeArray<Vector3> vertices, int length, DeformPart part,
                       bool transition, bool scale, bool fixe, bool tile)
    {
      NativeArray<Vector3> outVertices = new NativeArray<Vector3>(vertices, Allocator.Temp);
      Deform(outVertices, vertices, length, part, transition, scale, fixe, tile);
      outVertices.Dispose();
    }

    /// <summary>
    /// Synchronous dispatch with positions only. transition comes before part. For road sides the
    /// flags are tried in the order scale, fixe, tile. Any part other than Road or RoadSide uses
    /// DeformSide.
    /// </summary>
    public void Deform(NativeArray<Vector3> inVertices, NativeArray<Vector3> outVertices, int length,
                       DeformPart part, bool transition, bool scale, bool fixe, bool tile)
    {
      if (transition)
      {
        DeformRoadTransition(inVertices, outVertices, length);
      }
      else if (part == DeformPart.Road)
      {
        DeformRoad(inVertices, outVertices, length);
      }
      else if (part == DeformPart.RoadSide)
      {
        if (scale)
        {
          DeformScaleRoadSide(inVertices, outVertices, length);
        }
        else if (fixe)
        {
          DeformFixeRoadSide(inVertices, outVertices, length);
        }
        else if (tile)
        {
          DeformTileRoadSide(inVertices, outVertices, length);
        }
        else
        {
          DeformRoadSide(inVertices, outVertices, length);
        }
      }
      else
      {
        DeformSide(inVertices, outVertices, length);
      }
    }

    /// <summary>
    /// Same dispatch with normals. Scaled and default road sides get their handle from
    /// LaunchDeformJobsHelper. The others run here and return a default JobHandle, so completing
    /// every returned handle before reading the outputs works for all branches.
    /// </summary>
    public JobHandle Deform(int length, DeformPart part, bool transition, bool scale, bool fixe, bool tile,
                NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals)
    {
      if (transition)
      {
        return DeformRoadTransition(inPositions, outPositions, inNormals, outNormals, length);
      }
      else if (part == DeformPart.Road)
      {
        return DeformRoad(inPositions, outPositions, inNormals, outNormals, length);
      }
      else if (part == DeformPart.RoadSide)
      {
        if (scale)
        {
          return DeformScaleRoadSide(inPositions, outPositions, inNormals, outNormals, length);
        }
        else if (fixe)
        {
          return DeformFixeRoadSide(inPositions, outPositions, inNormals, outNormals, length);
        }
        else if (tile)
        {
          return DeformTileRoadSide(inPositions, outPositions, inNormals, outNormals, length);
        }
        else
        {
          return DeformRoadSide(inPositions, outPositions, inNormals, outNormals, length);
        }
      }
      else
      {
        return DeformSide(inPositions, outPositions, inNormals, outNormals, length);
      }
    }

    /// <summary>
    /// Same dispatch with normals and tangents. This overload has no tile branch: a tile-flagged
    /// road side takes the DeformRoadSide path unless scale or fixe is set. Tile road sides are
    /// handled by the UV overload below.
    /// </summary>
    public JobHandle Deform(int length, DeformPart part, bool transition, bool scale, bool fixe, bool tile,
                            NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                            NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                            NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents)
    {
      if (transition)
      {
        return DeformRoadTransition(inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
      }
      else if (part == DeformPart.Road)
      {
        return DeformRoad(inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
      }
      else if (part == DeformPart.RoadSide)
      {
        if (scale)
        {
          return DeformScaleRoadSide(inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
        }
        else if (fixe)
        {
          return DeformFixeRoadSide(inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
        }
        else
        {
          return DeformRoadSide(inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
        }
      }
      else
      {
        return DeformSide(inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
      }
    }

    /// <summary>
    /// Tile road side variant that also scales UVs. Only part and tile are read. Any other
    /// combination writes nothing, and the call always finishes before it returns.
    /// </summary>
    public void Deform(int length, DeformPart part, bool transition, bool scale, bool tile,
                       NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                       NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                       NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                       NativeArray<Vector2> inUV, NativeArray<Vector2> outUV,
                       NativeArray<Vector2> inUV2, NativeArray<Vector2> outUV2,
                       NativeArray<Vector2> inUV3, NativeArray<Vector2> outUV3)
    {
      if (part == DeformPart.RoadSide)
      {
        if (tile)
        {
          DeformTileRoadSide(inPositions, outPositions, inNormals, outNormals, inTangents, outTangents,
                             inUV, outUV, inUV2, outUV2, inUV3, outUV3, length);
        }
      }
    }

    /// <summary>
    /// The private wrappers below pass this by value. The per-vertex bezierMatrix writes then land
    /// on that copy, and the receiver's field is left unchanged.
    /// </summary>
    private void DeformRoadWithTimes(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
      NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, int length, float[] times)
    {
      DeformRoadWithTimes(this, inPositions, outPositions, inNormals, outNormals, length, times);
    }

    private void DeformRoad(NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      DeformRoad(this, source, target, length);
    }

    private void DeformRoadTransition(NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      DeformRoadTransition(this, source, target, length);
    }

    private void DeformScaleRoadSide(NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      DeformScaleRoadSide(this, source, target, length);
    }

    private void DeformFixeRoadSide(NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      DeformFixeRoadSide(this, source, target, length);
    }

    private void DeformTileRoadSide(NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      DeformTileRoadSide(this, source, target, length);
    }

    private void DeformRoadSide(NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      DeformRoadSide(this, source, target, length);
    }

    /// <summary>
    /// DeformSide runs synchronously, so an empty handle is returned.
    /// </summary>
    private JobHandle DeformSide(NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      DeformSide(this, source, target, length);
      return new JobHandle();
    }

    /// <summary>
    /// Runs synchronously on the calling thread. The default handle only matches the job-based
    /// branches' return type.
    /// </summary>
    private JobHandle DeformRoad(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                 NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                 int length)
    {
      DeformRoadNormals(this, inPositions, outPositions, inNormals, outNormals, length);
      return new JobHandle();
    }

    private JobHandle DeformRoadTransition(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                           NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                           int length)
    {
      DeformRoadTransitionNormals(this, inPositions, outPositions, inNormals, outNormals, length);
      return new JobHandle();
    }

    private JobHandle DeformScaleRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                          NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                          int length)
    {
      // The job gets the current field values through DeformJobsParams, which is passed with in.
      // The length argument is not forwarded to the launcher.
      DeformJobsParams deformParams = new DeformJobsParams(twist0, twistLength, roadWidthTransition0, roadWidthTransitionLength,
                                                           roadSideWidth, roadSideRatio0, roadSideRatioLength, roadWidth,
                                                           modelWidth0, modelWidthLength, vertex0WidthRatio,
                                                           vertexWidthRatioLength, translation, transform, smoothBezier, bezier);
      return LaunchDeformJobsHelper.LaunchDeformScaleRoadSideNormalsJob(inPositions, outPositions, inNormals, outNormals, in deformParams);
    }

    private JobHandle DeformFixeRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                         NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                         int length)
    {
      DeformFixeRoadSideNormals(this,inPositions, outPositions, inNormals, outNormals, length);
      return new JobHandle();
    }

    /// <summary>
    /// Synchronous, like the other non-job branches.
    /// </summary>
    private JobHandle DeformTileRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                         NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                         int length)
    {
      DeformTileRoadSideNormals(this, inPositions, outPositions, inNormals, outNormals, length);
      return new JobHandle();
      
    }

    private JobHandle DeformRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                               NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                               int length)
    {
      // Same parameter set as the scaled road side job, launched through the plain road side
      // normals helper.
      DeformJobsParams deformParams = new DeformJobsParams(twist0, twistLength, roadWidthTransition0, roadWidthTransitionLength,
                                                   roadSideWidth, roadSideRatio0, roadSideRatioLength, roadWidth,
                                                   modelWidth0, modelWidthLength, vertex0WidthRatio,
                                                   vertexWidthRatioLength, translation, transform, smoothBezier, bezier);
      return LaunchDeformJobsHelper.LaunchDeformRoadSideNormalsJob(inPositions, outPositions, inNormals, outNormals, in deformParams);
    }

    private JobHandle DeformSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                           NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                           int length)
    {
      DeformSideNormals(this, inPositions, outPositions, inNormals, outNormals, length);
      return new JobHandle();
    }

    private JobHandle DeformRoad(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                 NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                 NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                 int length)
    {
      DeformRoadTangents(this, inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
      return new JobHandle();
    }

    private JobHandle DeformRoadTransition(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                           NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                           NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                           int length)
    {
      DeformRoadTransitionTangents(this, inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
      return new JobHandle();
    }

    private JobHandle DeformScaleRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                          NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                          NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                          int length)
    {
      // Tangent version of the scaled road side job launch.
      DeformJobsParams deformParams = new DeformJobsParams(twist0, twistLength, roadWidthTransition0, roadWidthTransitionLength,
                                                     roadSideWidth, roadSideRatio0, roadSideRatioLength, roadWidth,
                                                     modelWidth0, modelWidthLength, vertex0WidthRatio,
                                                     vertexWidthRatioLength, translation, transform, smoothBezier, bezier);
      return LaunchDeformJobsHelper.LaunchDeformScaleRoadSideTangentsJob(inPositions, outPositions, inNormals, outNormals, 
                                                                     inTangents, outTangents, in deformParams);
    }

    private JobHandle DeformFixeRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                         NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                         NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                         int length)
    {
      DeformFixeRoadSideTangents(this, inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
      return new JobHandle();
    }

    /// <summary>
    /// Returns void and not a JobHandle: the tile path with UVs always runs synchronously.
    /// </summary>
    private void DeformTileRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                          NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                          NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                          NativeArray<Vector2> inUV, NativeArray<Vector2> outUV,
                                          NativeArray<Vector2> inUV2, NativeArray<Vector2> outUV2,
                                          NativeArray<Vector2> inUV3, NativeArray<Vector2> outUV3,
                                          int length)
    {
      DeformTileRoadSideTangents(this, inPositions, outPositions, inNormals, outNormals, inTangents, outTangents,
                                 inUV, outUV, inUV2, outUV2, inUV3, outUV3, length);
    }

    private JobHandle DeformRoadSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                           NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                           NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                           int length)
    {
      // Tangent version of the plain road side job launch.
      DeformJobsParams deformParams = new DeformJobsParams(twist0, twistLength, roadWidthTransition0, roadWidthTransitionLength,
                                                   roadSideWidth, roadSideRatio0, roadSideRatioLength, roadWidth,
                                                   modelWidth0, modelWidthLength, vertex0WidthRatio,
                                                   vertexWidthRatioLength, translation, transform, smoothBezier, bezier);
      return LaunchDeformJobsHelper.LaunchDeformRoadSideTangentsJob(inPositions, outPositions, inNormals, outNormals,
                                                               inTangents, outTangents, in deformParams);
    }

    private JobHandle DeformSide(NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                           NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                           NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                           int length)
    {
      DeformSideTangents(this, inPositions, outPositions, inNormals, outNormals, inTangents, outTangents, length);
      return new JobHandle();
    }

    /// <summary>
    /// deformer is a copy of this, so this.transform and deformer.transform are equal here. Each
    /// vertex uses times[index], so times must hold at least length entries.
    /// </summary>
    private void DeformRoadWithTimes(VerticesDeformer deformer, NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
      NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, int length, float[] times)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 source = transform.MultiplyPoint(inPosition);
        // z is dropped and not used as time, so position along the curve comes only from the times
        // array.
        source.z = 0.0f;
        Vector3 outPosition = deformer.DeformRoad(source, times[index]);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        // The normal probe is forced to z 0 and uses the same time. Any along-curve part of the
        // normal is lost, and a normal along pure z gives a zero vector after normalized.
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        target.z = 0.0f;
        outNormals[index] = (deformer.DeformRoad(target, times[index]) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Basic loop shared by the position-only paths: transform, take z as time, clear z, deform.
    /// Vertices at or above length are left untouched.
    /// </summary>
    private void DeformRoad(VerticesDeformer deformer, NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 position = deformer.transform.MultiplyPoint(source[index]);
        // Time is the transformed z, which is model z over zSize after localToWorld. Vertices
        // outside 0..zSize give times outside 0..1 and extrapolate every interpolated value.
        float time = position.z;
        position.z = 0.0f;
        target[index] = deformer.DeformRoad(position, time);
      }
    }

    private void DeformRoadTransition(VerticesDeformer deformer, NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 position = deformer.transform.MultiplyPoint(source[index]);
        float time = position.z;
        position.z = 0.0f;
        target[index] = deformer.DeformRoadTransition(position, time);
      }
    }

    private void DeformScaleRoadSide(VerticesDeformer deformer, NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 position = deformer.transform.MultiplyPoint(source[index]);
        float time = position.z;
        position.z = 0.0f;
        target[index] = deformer.DeformScaleRoadSide(position, time);
      }
    }

    private void DeformFixeRoadSide(VerticesDeformer deformer, NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 position = deformer.transform.MultiplyPoint(source[index]);
        float time = position.z;
        position.z = 0.0f;
        target[index] = deformer.DeformFixeRoadSide(position, time);
      }
    }

    /// <summary>
    /// The tile scales are worked out once per batch from the side ratio at each end. Example:
    /// ratios 1 and 2 give startingScale 1 and deltaScale 1.333.
    /// </summary>
    private void DeformTileRoadSide(VerticesDeformer deformer, NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      float startingScale = ComputeTileRoadSideScale(roadSideRatio0);
      float deltaScale = ComputeTileRoadSideScale(roadSideRatio0 + roadSideRatioLength) - startingScale;
      for (int index = 0; index < length; ++index)
      {
        Vector3 position = deformer.transform.MultiplyPoint(source[index]);
        float time = position.z;
        position.z = 0.0f;
        target[index] = deformer.DeformTileRoadSide(position, startingScale, deltaScale, time);
      }
    }

    private void DeformRoadSide(VerticesDeformer deformer, NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 position = deformer.transform.MultiplyPoint(source[index]);
        float time = position.z;
        position.z = 0.0f;
        target[index] = deformer.DeformRoadSide(position, time);
      }
    }

    private void DeformSide(VerticesDeformer deformer, NativeArray<Vector3> source, NativeArray<Vector3> target, int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 position = deformer.transform.MultiplyPoint(source[index]);
        float time = position.z;
        position.z = 0.0f;
        target[index] = deformer.DeformSide(position, time);
      }
    }

    /// <summary>
    /// Deforms positions and normals. The normal is the normalized difference between the deformed
    /// vertex and a deformed probe 10 units along the original normal. The probe gets its own time
    /// from its z, so bending along the curve also turns the normal.
    /// </summary>
    private void DeformRoadNormals(VerticesDeformer deformer,
                                   NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                   NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                   int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = transform.MultiplyPoint(inPosition);
        float z = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformRoad(position, z);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float time = target.z;
        target.z = 0.0f;
        // If the probe lands on the same deformed point, normalized yields a zero vector.
        outNormals[index] = (deformer.DeformRoad(target, time) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Same position-and-probe scheme as DeformRoadNormals, but with the road transition mapping.
    /// </summary>
    private void DeformRoadTransitionNormals(VerticesDeformer deformer,
                                             NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                             NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals,
                                             int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = transform.MultiplyPoint(inPosition);
        float z = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformRoadTransition(position, z);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float time = target.z;
        target.z = 0.0f;
        outNormals[index] = (deformer.DeformRoadTransition(target, time) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Same scheme using the scaled road side mapping. The probe's x also changes the smooth-curve
    /// blend weight.
    /// </summary>
    private void DeformScaleRoadSideNormals(VerticesDeformer deformer,
                                            NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                            NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                            int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = transform.MultiplyPoint(inPosition);
        float z = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformScaleRoadSide(position, z);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float time = target.z;
        target.z = 0.0f;
        outNormals[index] = (deformer.DeformScaleRoadSide(target, time) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Same scheme using the fixed-width road side mapping.
    /// </summary>
    private void DeformFixeRoadSideNormals(VerticesDeformer deformer,
                                           NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                           NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                           int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = transform.MultiplyPoint(inPosition);
        float z = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformFixeRoadSide(position, z);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float time = target.z;
        target.z = 0.0f;
        outNormals[index] = (deformer.DeformFixeRoadSide(target, time) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Same scheme using the tile mapping. The start and delta scales are worked out once from this
    /// struct's side ratios.
    /// </summary>
    private void DeformTileRoadSideNormals(VerticesDeformer deformer,
                                           NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                           NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                           int length)
    {
      float startingScale = ComputeTileRoadSideScale(roadSideRatio0);
      float deltaScale = ComputeTileRoadSideScale(roadSideRatio0 + roadSideRatioLength) - startingScale;
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = transform.MultiplyPoint(inPosition);
        float z = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformTileRoadSide(position, startingScale, deltaScale, z);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float time = target.z;
        target.z = 0.0f;
        outNormals[index] = (deformer.DeformTileRoadSide(target, startingScale, deltaScale, time) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Same scheme using the plain road side mapping.
    /// </summary>
    private void DeformRoadSideNormals(VerticesDeformer deformer,
                                       NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                       NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                       int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = transform.MultiplyPoint(inPosition);
        float z = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformRoadSide(position, z);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float time = target.z;
        target.z = 0.0f;
        outNormals[index] = (deformer.DeformRoadSide(target, time) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Same scheme using the side mapping.
    /// </summary>
    private void DeformSideNormals(VerticesDeformer deformer,
                                   NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                   NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                   int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = transform.MultiplyPoint(inPosition);
        float z = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformSide(position, z);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 target = transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float time = target.z;
        target.z = 0.0f;
        outNormals[index] = (deformer.DeformSide(target, time) - outPosition).normalized;
      }
    }

    /// <summary>
    /// Adds tangents to the probe scheme. A second probe 10 units along the tangent's xyz is
    /// deformed, and its direction from the deformed vertex becomes the new tangent.
    /// </summary>
    private void DeformRoadTangents(VerticesDeformer deformer,
                                    NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                    NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                    NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                    int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = deformer.transform.MultiplyPoint(inPosition);
        float time = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformRoad(position, time);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 normalTarget = deformer.transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float normalTime = normalTarget.z;
        normalTarget.z = 0.0f;
        outNormals[index] = (deformer.DeformRoad(normalTarget, normalTime) - outPosition).normalized;
        Vector4 inTangent = inTangents[index];
        // The cast keeps x, y and z and drops w.
        Vector3 tangentDirection = (Vector3)inTangent;
        Vector3 tangentTarget = deformer.transform.MultiplyPoint(inPosition + tangentDirection * 10.0f);
        float tangentTime = tangentTarget.z;
        tangentTarget.z = 0.0f;
        Vector3 deformedTangent = (deformer.DeformRoad(tangentTarget, tangentTime) - outPosition).normalized;
        // w is copied unchanged from the input, so the tangent keeps its handedness sign.
        outTangents[index] = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, inTangent.w);
      }
    }

    /// <summary>
    /// Tangent-aware version of the road transition loop.
    /// </summary>
    private void DeformRoadTransitionTangents(VerticesDeformer deformer,
                                              NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                              NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                              NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                              int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = deformer.transform.MultiplyPoint(inPosition);
        float time = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformRoadTransition(position, time);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 normalTarget = deformer.transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float normalTime = normalTarget.z;
        normalTarget.z = 0.0f;
        outNormals[index] = (deformer.DeformRoadTransition(normalTarget, normalTime) - outPosition).normalized;
        Vector4 inTangent = inTangents[index];
        Vector3 tangentDirection = (Vector3)inTangent;
        Vector3 tangentTarget = deformer.transform.MultiplyPoint(inPosition + tangentDirection * 10.0f);
        float tangentTime = tangentTarget.z;
        tangentTarget.z = 0.0f;
        Vector3 deformedTangent = (deformer.DeformRoadTransition(tangentTarget, tangentTime) - outPosition).normalized;
        outTangents[index] = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, inTangent.w);
      }
    }

    /// <summary>
    /// Tangent-aware version of the scaled road side loop.
    /// </summary>
    private void DeformScaleRoadSideTangents(VerticesDeformer deformer,
                                             NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                             NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                             NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                             int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = deformer.transform.MultiplyPoint(inPosition);
        float time = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformScaleRoadSide(position, time);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 normalTarget = deformer.transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float normalTime = normalTarget.z;
        normalTarget.z = 0.0f;
        outNormals[index] = (deformer.DeformScaleRoadSide(normalTarget, normalTime) - outPosition).normalized;
        Vector4 inTangent = inTangents[index];
        Vector3 tangentDirection = (Vector3)inTangent;
        Vector3 tangentTarget = deformer.transform.MultiplyPoint(inPosition + tangentDirection * 10.0f);
        float tangentTime = tangentTarget.z;
        tangentTarget.z = 0.0f;
        Vector3 deformedTangent = (deformer.DeformScaleRoadSide(tangentTarget, tangentTime) - outPosition).normalized;
        outTangents[index] = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, inTangent.w);
      }
    }

    /// <summary>
    /// Tangent-aware version of the fixed road side loop.
    /// </summary>
    private void DeformFixeRoadSideTangents(VerticesDeformer deformer,
                                            NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                            NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                            NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                            int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = deformer.transform.MultiplyPoint(inPosition);
        float time = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformFixeRoadSide(position, time);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 normalTarget = deformer.transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float normalTime = normalTarget.z;
        normalTarget.z = 0.0f;
        outNormals[index] = (deformer.DeformFixeRoadSide(normalTarget, normalTime) - outPosition).normalized;
        Vector4 inTangent = inTangents[index];
        Vector3 tangentDirection = (Vector3)inTangent;
        Vector3 tangentTarget = deformer.transform.MultiplyPoint(inPosition + tangentDirection * 10.0f);
        float tangentTime = tangentTarget.z;
        tangentTarget.z = 0.0f;
        Vector3 deformedTangent = (deformer.DeformFixeRoadSide(tangentTarget, tangentTime) - outPosition).normalized;
        outTangents[index] = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, inTangent.w);
      }
    }

    /// <summary>
    /// Tangent-aware tile loop that also multiplies the v coordinate of each UV set by the vertex's
    /// tile scale, so texture repeats along v follow the width stretch. Example: scales 1 to 1.333
    /// at time 0.5 multiply v by 1.1667.
    /// </summary>
    private void DeformTileRoadSideTangents(VerticesDeformer deformer,
                                            NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                            NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                            NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                            NativeArray<Vector2> inUV, NativeArray<Vector2> outUV,
                                            NativeArray<Vector2> inUV2, NativeArray<Vector2> outUV2,
                                            NativeArray<Vector2> inUV3, NativeArray<Vector2> outUV3,
                                            int length)
    {
      float startingScale = ComputeTileRoadSideScale(roadSideRatio0);
      float deltaScale = ComputeTileRoadSideScale(roadSideRatio0 + roadSideRatioLength) - startingScale;
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = deformer.transform.MultiplyPoint(inPosition);
        float time = position.z;
        position.z = 0.0f;

        Vector3 outPosition = deformer.DeformTileRoadSide(position, startingScale, deltaScale, time);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 normalTarget = deformer.transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float normalTime = normalTarget.z;
        normalTarget.z = 0.0f;
        outNormals[index] = (deformer.DeformTileRoadSide(normalTarget, startingScale, deltaScale, normalTime) - outPosition).normalized;
        Vector4 inTangent = inTangents[index];
        Vector3 tangentDirection = (Vector3)inTangent;
        Vector3 tangentTarget = deformer.transform.MultiplyPoint(inPosition + tangentDirection * 10.0f);
        float tangentTime = tangentTarget.z;
        tangentTarget.z = 0.0f;
        Vector3 deformedTangent = (deformer.DeformTileRoadSide(tangentTarget, startingScale, deltaScale, tangentTime) - outPosition).normalized;
        outTangents[index] = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, inTangent.w);
        // Taken from the vertex's own time (`time`), not the probe times.
        float scalingX = ComputeScale(startingScale, deltaScale, time);
        Vector2 uv = inUV[index];
        uv.y *= scalingX;
        outUV[index] = uv;
        // The second and third UV sets are optional. When an input set is not created, its output
        // array is not written.
        if (inUV2.IsCreated)
        {
          Vector2 uv2 = inUV2[index];
          uv2.y *= scalingX;
          outUV2[index] = uv2;
        }
        if (inUV3.IsCreated)
        {
          Vector2 uv3 = inUV3[index];
          uv3.y *= scalingX;
          outUV3[index] = uv3;
        }
      }
    }

    /// <summary>
    /// Tangent-aware version of the plain road side loop.
    /// </summary>
    private void DeformRoadSideTangents(VerticesDeformer deformer,
                                        NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                        NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                        NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                        int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = deformer.transform.MultiplyPoint(inPosition);
        float time = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformRoadSide(position, time);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 normalTarget = deformer.transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float normalTime = normalTarget.z;
        normalTarget.z = 0.0f;
        outNormals[index] = (deformer.DeformRoadSide(normalTarget, normalTime) - outPosition).normalized;
        Vector4 inTangent = inTangents[index];
        Vector3 tangentDirection = (Vector3)inTangent;
        Vector3 tangentTarget = deformer.transform.MultiplyPoint(inPosition + tangentDirection * 10.0f);
        float tangentTime = tangentTarget.z;
        tangentTarget.z = 0.0f;
        Vector3 deformedTangent = (deformer.DeformRoadSide(tangentTarget, tangentTime) - outPosition).normalized;
        outTangents[index] = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, inTangent.w);
      }
    }

    /// <summary>
    /// Tangent-aware version of the side loop.
    /// </summary>
    private void DeformSideTangents(VerticesDeformer deformer,
                                    NativeArray<Vector3> inPositions, NativeArray<Vector3> outPositions,
                                    NativeArray<Vector3> inNormals, NativeArray<Vector3> outNormals, 
                                    NativeArray<Vector4> inTangents, NativeArray<Vector4> outTangents,
                                    int length)
    {
      for (int index = 0; index < length; ++index)
      {
        Vector3 inPosition = inPositions[index];
        Vector3 position = deformer.transform.MultiplyPoint(inPosition);
        float time = position.z;
        position.z = 0.0f;
        Vector3 outPosition = deformer.DeformSide(position, time);
        outPositions[index] = outPosition;
        Vector3 inNormal = inNormals[index];
        Vector3 normalTarget = deformer.transform.MultiplyPoint(inPosition + inNormal * 10.0f);
        float normalTime = normalTarget.z;
        normalTarget.z = 0.0f;
        outNormals[index] = (deformer.DeformSide(normalTarget, normalTime) - outPosition).normalized;
        Vector4 inTangent = inTangents[index];
        Vector3 tangentDirection = (Vector3)inTangent;
        Vector3 tangentTarget = deformer.transform.MultiplyPoint(inPosition + tangentDirection * 10.0f);
        float tangentTime = tangentTarget.z;
        tangentTarget.z = 0.0f;
        Vector3 deformedTangent = (deformer.DeformSide(tangentTarget, tangentTime) - outPosition).normalized;
        outTangents[index] = new Vector4(deformedTangent.x, deformedTangent.y, deformedTangent.z, inTangent.w);
      }
    }
  }
}
