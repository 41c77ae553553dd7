/*
 * Computes Bezier control points that make a curve through a row of knot values smooth. For the n
 * = K.Length - 1 segments, a tridiagonal system is solved for each segment's first control point
 * p1, and each second control point p2 then follows from the next segment's p1.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class SmoothPath
    {
        public static void SmoothSlope<TNode,TArc>(Path<TNode, TArc> path) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
        }

        private static void SmoothComputeControlPoints(float[] K, out float[] p1, out float[] p2)
        {
            p1 = new float[K.Length];
            p2 = new float[K.Length];

            int n = K.Length - 1;

            float[] A = new float[K.Length];
            float[] B = new float[K.Length];
            float[] C = new float[K.Length];
            float[] newK = new float[K.Length];


            A[0] = 0;
            B[0] = 2;
            C[0] = 1;
            newK[0] = K[0] + 2 * K[1];

            for (int i = 1; i < n - 1; i++)
            {
                A[i] = 1;
                B[i] = 4;
                C[i] = 1;
                newK[i] = 4 * K[i] + 2 * K[i + 1];
            }

            A[n - 1] = 2;
            B[n - 1] = 7;
            C[n - 1] = 0;
            newK[n - 1] = 8 * K[n - 1] + K[n];

            // Thomas algorithm: forward elimination removes the lower diagonal, then back
            // substitution yields p1 from the last segment down to the first.
            for (int i = 1; i < n; i++)
            {
                float mk = A[i]/B[i - 1];

                B[i] = B[i] - mk * C[i - 1];
                newK[i] = newK[i] - mk * newK[i - 1];
            }

            p1[n - 1] = newK[n - 1] / B[n - 1];

            for (int i = n - 2; i >= 0; --i)
                p1[i] = (newK[i] - C[i] * p1[i + 1]) / B[i];

            // Each p2 mirrors the next segment's p1 about the knot they share, which matches the
            // first derivatives there; the last p2 sits halfway between the final knot and the
            // last p1.
            for (int i = 0; i < n - 1; i++)
                p2[i] = 2 * K[i + 1] - p1[i + 1];

            p2[n - 1] = 0.5f * (K[n] + p1[n - 1]);
        }
    }
}
