using System.Collections.Generic;
using UnityEngine;

using Drasario.Common;

namespace Drasario.RoadGraph
{
    public class SplineTransformer<TNode, TArc>
        where TNode : SplineNode<TNode, TArc>
        where TArc : SplineArc<TNode, TArc>
    {
        static float AngleEpsilon = 0.000001f;

        //---------------------------------
        public static void SetLocalCurvature(OrientedNode<TNode, TArc> node, float angleInDeg)
        {
            SetLocalCurvatureSlope(node, angleInDeg, GetLocalSlope(node));
        }
        public static float GetLocalCurvature(OrientedNode <TNode, TArc> node)
        {
            return GetLocalEuler(node).y;
        }
        public static void SetLocalSlope(OrientedNode<TNode, TArc> node, float angleInDeg)
        {
            if (!node.SlopeLocked())
            {
                SetLocalCurvatureSlope(node, GetLocalCurvature(node), angleInDeg);
            }
        }
        public static float GetLocalSlope(OrientedNode<TNode, TArc> node)
        {
            return GetLocalEuler(node).x;
        }

        //---------------------------------
        public static void SetWorldCurvature(OrientedNode<TNode, TArc> node, float angleInDeg)
        {
            var newAngle = GetNormalizedAngle(GetNormalizedAngle(angleInDeg) - GetArcWorldEuler(node).y);
            SetLocalCurvatureSlope(node, newAngle, GetLocalSlope(node));
        }
        public static float GetWorldCurvature(OrientedNode<TNode, TArc> node)
        {
            return GetWorldEuler(node).y;
        }
        public static void SetWorldSlope(OrientedNode<TNode, TArc> node, float angleInDeg)
        {
            if (!node.SlopeLocked())
            {
                var newAngle = GetNormalizedAngle(GetNormalizedAngle(angleInDeg) - GetArcWorldEuler(node).x);
                SetLocalCurvatureSlope(node, GetLocalCurvature(node), newAngle);
            }
        }
        public static float GetWorldSlope(OrientedNode<TNode, TArc> node)
        {
            return GetWorldEuler(node).x;
        }

        //---------------------------------
        static void SetLocalCurvatureSlope(OrientedNode<TNode, TArc> node, float curvature, float slope)
        {
            var arc = node.FirstForwardArc();
            if(arc == null)
            {
                return;
            }
            if (arc.Deformable)
            {
                Matrix4x4 arcWorld = node.Matrix();
                float tangentLength;
                var arcMatrix = GetLocalMatrix(arc.DefaultLength, curvature, slope, out tangentLength);

                arc.TangentInLength = Mathf.Sign(arc.TangentInLength) * tangentLength;
                arc.TangentOutLength = Mathf.Sign(arc.TangentOutLength) * tangentLength;

                var neighbour = arc.SourceNode == node ? arc.TargetNode : arc.SourceNode;

                if (arc.IsTangentForwarded(arc.SourceNode != node))
                {
                    arcMatrix = MathTools.InverseForward(arcMatrix);
                }
                Transform(neighbour, node.Node, arcWorld * arcMatrix);
            }
        }
        static Matrix4x4 GetLocalTransform(OrientedNode<TNode, TArc> node)
        {
            Matrix4x4 arcWorld = GetArcWorldTransform(node);
            Matrix4x4 nodeWorld = GetNodeWorldTransform(node);
            return arcWorld.inverse * nodeWorld;
        }
        public static Vector3 GetLocalEuler(OrientedNode<TNode, TArc> node)
        {
            return -GetNormalizedEuler(GetLocalTransform(node).GetRotation().eulerAngles);
        }
        static Vector3 GetArcWorldEuler(OrientedNode<TNode, TArc> node)
        {
            return -GetNormalizedEuler(GetArcWorldTransform(node).GetRotation().eulerAngles);
        }
        public static Vector3 GetWorldEuler(OrientedNode<TNode, TArc> node)
        {
            return -GetNormalizedEuler(GetNodeWorldTransform(node).GetRotation().eulerAngles);
        }
        static float GetNormalizedAngle(float degree)
        {
            degree= (degree < -180f) ? degree + 360f : degree;
            degree = (degree > 180f) ? degree - 360f : degree;
            return degree;
        }
        static Vector3 GetNormalizedEuler(Vector3 euler)
        {
            euler.x = GetNormalizedAngle(euler.x);
            euler.y = GetNormalizedAngle(euler.y);
            euler.z = GetNormalizedAngle(euler.z);

            return euler;
        }

        //---------------------------------
        static Matrix4x4 ComputeWorldMatrix(Matrix4x4 parentWorld, Matrix4x4 localMatrix)
        {
            Vector3 pos, scl;
            Quaternion rot;
            pos = localMatrix.GetPosition(); rot = localMatrix.GetRotation(); scl = localMatrix.GetScale();

            var rotMatrix = Matrix4x4.Rotate((parentWorld * Matrix4x4.Rotate(rot)).GetRotation());

            MathTools.RemoveRollAngle(ref rotMatrix);

            var worldMatrix = Matrix4x4.TRS(parentWorld.PostMultiplyPoint3x4(localMatrix.GetPosition()), rotMatrix.GetRotation(), Vector3.one);

            return worldMatrix;
        }
        public static Matrix4x4 GetArcWorldTransform(OrientedNode<TNode, TArc> node)
        {
            return node.Matrix();
        }
        public static Matrix4x4 GetNodeWorldTransform(OrientedNode<TNode, TArc> node)
        {
            var arc = node.FirstForwardArc();
            if(arc == null)
            {
                return Matrix4x4.identity;
            }
            return arc.GetMatrix(node != arc.SourceNode, arc.IsTangentForwarded(arc.SourceNode != node));
        }

        public static void SetPosition(TNode node, Vector3 position)
        {
            Matrix4x4 newMatrix = node.Matrix;
            newMatrix.SetPosition(position);
            SetNodeWorldTransform( node, newMatrix);
        }

        public static void SetNodeWorldTransform(TNode node, Matrix4x4 world)
        {
            Transform(node, world);
        }

        //---------------------------------
        public static void SetTangent(TArc arc, Vector3 tangent, bool tangentIn)
        {
            var node = tangentIn ? arc.SourceNode : arc.TargetNode;
            tangent.y = node.SlopeLocked ? 0 : tangent.y;

            var rotation = Quaternion.LookRotation(tangent.normalized * Mathf.Sign(arc.GetTangentLength(tangentIn)));

            var matrix = Matrix4x4.TRS(node.Position, rotation, Vector3.one);
            Transform(node, matrix);

            arc.SetTangent(tangent, tangentIn, true);
        }

        #region Searches

        static HashSet<TNode> FindLoopEndNodes(TNode startNode, TNode endNode)
        {
            var endNodes = new HashSet<TNode>();

            var dfs = new UndirectedDepthFirstSearch<TNode, TArc>();
            dfs.VisitNode += (node, parameters) =>
            {
                if (node == endNode)
                {
                    parameters.Stop(true);

                    var path = new Path<TNode, TArc>();
                    dfs.CompletePath(ref path, node);

                    for (int i = path.Arcs.Count - 1; i >= 0; i--)
                    {
                        var arc = path.Arcs[i];
                        if (arc.Deformable)
                        {
                            break;
                        }
                        endNodes.Add(arc.SourceNode);
                        endNodes.Add(arc.TargetNode);
                    }
                }
            };
            dfs.Visit(startNode);

            return endNodes;
        }

        static bool FindLoopEndNodes(TNode startNode, HashSet<TNode> endNodes)
        {
            bool deformFirstNode = false;
            var dfs = new UndirectedBreadthFirstSearch<TNode, TArc>();
            dfs.VisitArc += (arc, reversed, parameters) =>
            {
                var node = reversed ? arc.TargetNode : arc.SourceNode;
                var neighbour = reversed ? arc.SourceNode : arc.TargetNode;

                var parentArc = dfs.GetParentArc(node);
                if (parameters.Depth == 0 && arc.IsTangentBackwarded(!reversed))
                {
                    parameters.Stop(true);
                    return;
                }
                if (neighbour == startNode)
                {
                    parameters.Stop(true);

                    var path = new Path<TNode, TArc>();
                    dfs.CompletePath(ref path, node);

                    for (int i = path.Arcs.Count - 1; i >= 0; i--)
                    {
                        var pathArc = path.Arcs[i];
                        if (pathArc.Deformable)
                        {
                            break;
                        }
                        deformFirstNode = true;
                        endNodes.Add(pathArc.SourceNode);
                        endNodes.Add(pathArc.TargetNode);
                    }
                }
            };
            dfs.Visit(startNode);

            return deformFirstNode;
        }

        static HashSet<TNode> FindDeformableEndNodes(TNode startNode)
        {
            var endNodes = new HashSet<TNode>();
            var stopWhenDeformable = new HashSet<TArc>();

            var dfs = new UndirectedBreadthFirstSearch<TNode, TArc>();
            dfs.VisitArc += (arc, reversed, parameters) =>
            {
                var node = reversed ? arc.TargetNode : arc.SourceNode;
                var neighbour = reversed ? arc.SourceNode : arc.TargetNode;

                var parentArc = dfs.GetParentArc(node);
                if (parameters.Depth == 0)
                {
                    if (arc.IsTangentForwarded(!reversed))
                    {
                        return;
                    }
                }
                else if (!stopWhenDeformable.Contains(parentArc))
                {
                    return;
                }

                if (arc.Deformable)
                {
                    parameters.Stop(true);
                    endNodes.Add(neighbour);
                }
                else
                {
                    stopWhenDeformable.Add(arc);
                }
            };
            dfs.Visit(startNode);
            return endNodes;
        }

        #endregion

        //---------------------------------
        static void Transform(TNode node, Matrix4x4 matrix)
        {
            var endNodes = FindDeformableEndNodes(node);
            Transform(node, endNodes, matrix, FindLoopEndNodes(node, endNodes));
        }

        static void Transform(TNode startNode, TNode endNode, Matrix4x4 newMatrix)
        {
            var endNodes = FindLoopEndNodes(startNode, endNode);
            endNodes.Add(endNode);
            Transform(startNode, endNodes, newMatrix, false);
        }

        static void Transform(TNode startNode, HashSet<TNode> endNodes, Matrix4x4 newMatrix, bool updateFirstNode)
        {
#if UNITY_EDITOR
            UnityEditor.Undo.SetCurrentGroupName(("Node Transform"));
#endif
            if (startNode.SlopeLocked)
            {
                MathTools.RemovePitchAngle(ref newMatrix);
            }
            MathTools.RemoveRollAngle(ref newMatrix);

            var preWorlds = new Dictionary<TNode, Matrix4x4>();
            var newWorlds = new Dictionary<TNode, Matrix4x4>();
            preWorlds.Add(startNode, startNode.Matrix);
            newWorlds.Add(startNode, newMatrix);

            var dfs = new UndirectedDepthFirstSearch<TNode, TArc>();
            dfs.VisitNode += (node, parameters) =>
            {
                if (node.Anchor || endNodes.Contains(node))
                {
                    parameters.Stop(true);
                    return;
                }

                var parentArc = dfs.GetParentArc(node);
                if (parentArc != null)
                {
                    var parentNode = parentArc.TargetNode != node ? parentArc.TargetNode : parentArc.SourceNode;

                    var preMatrix = node.Matrix;
                    var localMatrix = preWorlds[parentNode].inverse * preMatrix;
                    var worldMatrix = ComputeWorldMatrix(newWorlds[parentNode], localMatrix);

                    if (node.SlopeLocked)
                    {
                        MathTools.RemovePitchAngle(ref worldMatrix);
                    }

                    node.Transform(worldMatrix * node.Matrix.inverse, false);//Added transform to support slope
                    preWorlds.Add(node, preMatrix);
                    newWorlds.Add(node, worldMatrix);
                }
                else
                {
                    node.Transform(newMatrix * preWorlds[startNode].inverse, updateFirstNode);
                }
            };
            dfs.Visit(startNode);
        }

        static Matrix4x4 GetLocalMatrix(float arcLength, float localYawAngleInDeg, float localPitchAngleInDeg, out float tangentLength)
        {
            //YawAngle must be in (-180,180) and PitchAngle must be in (-90,90)
            var yawAngle = localYawAngleInDeg * Mathf.Deg2Rad;
            var pitchAngle = localPitchAngleInDeg * Mathf.Deg2Rad;

            var preRot = Vector3.forward * arcLength;
            var tanLength1 = 0f;
            var angle = Mathf.Abs(yawAngle);
            var orig = Quaternion.identity;
            const float toDegree = Mathf.Rad2Deg;
            if (angle > AngleEpsilon)
            {
                var radius = arcLength / yawAngle;
                var circle = Vector3.left * radius;

                orig = Quaternion.AngleAxis(-yawAngle * toDegree, Vector3.up);
                preRot = Matrix4x4Extensions.RotateAround(circle, orig).GetPosition();
                tanLength1 = (4f * Mathf.Tan(0.25f * yawAngle)) / 3f * radius;
            }

            var rot = Quaternion.identity;
            var tanLength2 = 0f;
            angle = Mathf.Abs(pitchAngle);
            if (angle > AngleEpsilon)
            {
                var radius = arcLength / pitchAngle;
                var rotation = orig * Vector3.forward;

                preRot -= arcLength * rotation;

                var rightAxis = orig * Vector3.right;
                rot = Quaternion.AngleAxis(-pitchAngle * toDegree, rightAxis);

                var noPivot = preRot + Vector3.up * radius;
                preRot = noPivot.RotateAround(rot).PostMultiplyPoint3x4(preRot); //rot * (noPivot - preRot) + preRot
                tanLength2 = ((4f * Mathf.Tan(0.25f * pitchAngle)) / 3f) * radius;
            }

            tangentLength = arcLength / 3f;
            var tissue = angle + Mathf.Abs(yawAngle);
            if (tissue > AngleEpsilon)
            {
                tangentLength = (angle * tanLength2 + Mathf.Abs(yawAngle) * tanLength1) / tissue;
            }

            var localMatrix = Matrix4x4.identity;
            localMatrix.SetRotation(rot * orig);
            MathTools.RemoveRollAngle(ref localMatrix);
            localMatrix.SetPosition(preRot);

            return localMatrix;
        }
    }
}
