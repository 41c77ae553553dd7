/*
 * Helpers for building LTC lookup tables. GenSphereTab fills a table from a closed-form
 * spherical-cap integral. PackTab inverts and normalizes fitted 3×3 matrices and packs them,
 * together with magnitude, Fresnel and sphere values, into two float4 tables. Fit tunes the m11,
 * m22 and m13 parameters of one matrix by Nelder-Mead, where each error evaluation builds an
 * LTCMatrix from the candidate and compares it with GGXIsotropicDistribution over a grid of
 * stratified samples. ComputeErrorParallel does this per grid row, and IJobFor jobs can run the
 * rows in parallel. The static function pointers and the errors buffer start null.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Graphics.Lights {
    public partial struct LTC {
        public enum TimeConsumingFunction {
            ComputeAverageTerms,
            ComputeError,
            Count
        }

        /// <summary>
        /// Unmanaged function pointers that start null and must be assigned before any call through
        /// them.
        /// </summary>
        public static unsafe delegate*<TimeConsumingFunction, void> TimeStart = null;
        public static unsafe delegate*<TimeConsumingFunction, void> TimeStop = null;
        public static unsafe delegate*<int, int, void> ProgressReport = null;

        public struct LTCMatrixPoints {
            public float m11;
            public float m22;
            public float m13;

            /// <summary>
            /// Identity parameters; with identity axes, LTCMatrix.Create turns these into the
            /// identity matrix.
            /// </summary>
            public static LTCMatrixPoints Create() {
                return new LTCMatrixPoints {
                    m11 = 1.0f,
                    m22 = 1.0f,
                    m13 = 0.0f,
                };
            }
        }

        public struct LTCMatrixAxis {
            public float3 x;
            public float3 y;
            public float3 z;

            public static LTCMatrixAxis Create() {
                return new LTCMatrixAxis {
                    x = new(1, 0, 0),
                    y = new(0, 1, 0),
                    z = new(0, 0, 1),
                };
            }
        }

        /// <summary>
        /// NSamples sets the stratified grid: each ComputeErrorParallel row steps i through
        /// NSamples values and draws two directions per step, 64 in all.
        /// </summary>
        public const float MIN_ALPHA = 0.001f;
        public const int NSamples = 32;

        // Spherical integration
        private struct SphereLTC {
            private static float Sqr(float x) {
                return x * x;
            }

            /// <summary>
            /// G and H are the two terms of the partly clipped cases in Hemi, with g being the wArg
            /// computed there.
            /// </summary>
            private static float G(float w, float s, float g) {
                return -2.0f * sin(w) * cos(s) * cos(g) + PI / 2.0f - g + sin(g) * cos(g);
            }

            private static float H(float w, float s, float g) {
                float sinS2 = Sqr(sin(s));
                float cosG2 = Sqr(cos(g));

                return cos(w) * (cos(g) * sqrt(sinS2 - cosG2) + sinS2 * asin(cos(g) / sin(s)));
            }

            /// <summary>
            /// Piecewise in w for half-angle s. Up to π/2 − s only π cos(w) sin²(s) is used; up to
            /// π/2 that term plus G − H; up to π/2 + s, G + H alone; and 0 beyond.
            /// </summary>
            public static float Hemi(float w, float s) {
                // wArg is computed before the branch test. At w = 0 it divides by zero, but that
                // case falls in the first branch, which does not read it.
                var wArg = asin(cos(s) / sin(w));
                var sinS2 = Sqr(sin(s));

                if (w >= 0 && w <= (PI / 2.0f - s)) {
                    return math.PI * cos(w) * sinS2;
                } else if (w >= (PI / 2.0f - s) && w < PI / 2.0f) {
                    return math.PI * cos(w) * sinS2 + G(w, s, wArg) - H(w, s, wArg);
                } else if (w >= PI / 2.0f && w < (PI / 2.0f + s)) {
                    return G(w, s, wArg) + H(w, s, wArg);
                } else {
                    return 0.0f;
                }
            }
        }

        /// <summary>
        /// tabSphere needs lutSize × lutSize floats, and lutSize must be at least 2 because each
        /// axis divides by lutSize − 1. Entry i + j·lutSize takes x = 2i/(lutSize − 1) − 1 as the
        /// cosine of gamma, and j/(lutSize − 1) as sin² of phi.
        /// </summary>
        public static unsafe void GenSphereTab(float* tabSphere, int lutSize) {
            for (var j = 0; j < lutSize; ++j) {
                for (var i = 0; i < lutSize; ++i) {
                    var theta = i / (float)(lutSize - 1);
                    var cosPhi = j / (float)(lutSize - 1);

                    var x = 2.0f * theta - 1.0f;
                    // The value named cosPhi is used as sin²(phi), and phi is recovered from its
                    // square root.
                    var sinPhi2 = cosPhi;
                    var phi = asin(sqrt(sinPhi2));
                    var gamma = acos(x);

                    var partialArea = 0.0f;

                    // Row j = 0 gives phi = 0, where dividing by sin²(phi) is impossible, so the
                    // clamped cosine is stored instead; for example, i = lutSize − 1 gives x = 1
                    // and an entry of 1.
                    if (phi > 0.0)
                    {
                        partialArea = SphereLTC.Hemi(gamma, phi) / (PI * sinPhi2);
                    } else {
                        partialArea = max(x, 0.0f); //Spherical cap where the phi is equal to zero
                    }

                    tabSphere[i + j * lutSize] = partialArea;
                }
            }
        }

        /// <summary>
        /// Every pointer must hold lutSize × lutSize entries, and each tab matrix must be
        /// invertible. For the same index, tex1 receives four entries of the normalized inverse,
        /// and tex2 receives magnitude, Fresnel, 0 and the sphere value.
        /// </summary>
        public static unsafe void PackTab(float4* tex1, float4* tex2, float3x3* tab, float2* tabMagFresnel, float* tabSphere, int lutSize) {
            // Pack data into RGBA
            for (var i = 0; i < (lutSize * lutSize); ++i) {
                // white Fresnel
                var invM = inverse(tab[i]);
                // Dividing by the middle entry makes it 1, so it need not be stored. float3x3
                // indexing picks a column and then a row, so the stored values sit at (row,
                // column) (0,0), (2,0), (0,2) and (2,2).
                invM /= invM[1][1];

                tex1[i].x = invM[0][0];
                tex1[i].y = invM[0][2];
                tex1[i].z = invM[2][0];
                tex1[i].w = invM[2][2];

                tex2[i].x = tabMagFresnel[i].x;
                tex2[i].y = tabMagFresnel[i].y;
                tex2[i].z = 0.0f;
                tex2[i].w = tabSphere[i];
            }
        }

        #region Fit LTC
        public struct LTCMatrix {
            public float magnitude;
            public float fresnel;
            public float3x3 M;

            /// <summary>
            /// The 9-float float3x3 constructor is row-major and the float3 one takes columns, so M
            /// is the axes matrix times [[m11, 0, m13], [0, m22, 0], [0, 0, 1]].
            /// </summary>
            public static LTCMatrix Create(float magnitude, float fresnel, in LTCMatrixAxis axises, in LTCMatrixPoints points) {
                return new LTCMatrix {
                    magnitude = magnitude,
                    fresnel = fresnel,
                    M = mul(new float3x3(axises.x, axises.y, axises.z), new float3x3(points.m11, 0, points.m13, 0, points.m22, 0, 0, 0, 1)),
                };
            }

            /// <summary>
            /// invM and detM must be the inverse and determinant of ltc.M; they are taken as given
            /// rather than recomputed here. A direction that lands below the horizon of the
            /// transformed space gives 0.
            /// </summary>
            public static float Eval(in LTCMatrix ltc, float3x3 invM, float detM, float3 L) {
                var L_ = normalize(mul(invM, L));

                var l = length(mul(ltc.M, L_));

                // Jacobian of the transformation
                var jacobian = detM / (l * l * l);

                // BRDF * cos(theta) / pi
                var Dro = 0.31831014f * max(0.0f, L_.z);

                return (ltc.magnitude * Dro) / jacobian;
            }

            public static float3 Sample(in LTCMatrix ltc, float2 sequence) {
                // Cosine-weighted hemisphere sample with cos(theta) = sqrt(x). For example, x =
                // 0.25 gives theta = 60°, and with y = 0 the direction is (0.866, 0, 0.5) before M
                // is applied.
                var theta = math.acos(math.sqrt(sequence.x));
                var phi = 6.28318f * sequence.y;

                return normalize(mul(ltc.M, new float3(sin(theta) * cos(phi), sin(theta) * sin(phi), cos(theta))));
            }
        }

        private unsafe partial struct NelderPoint {
            public const int DIM = 3;
            public fixed float e[DIM];

            public static explicit operator float*(NelderPoint v) {
                return v.e;
            }
        }

        /// <summary>
        /// Job index j is one row of the sample grid, and each job writes only errors[j], so rows
        /// can run in parallel as long as errors has room for every scheduled index.
        /// </summary>
        private struct ComputeErrorJobFor : IJobFor {
            [NativeDisableUnsafePtrRestriction]
            public unsafe double* errors;

            public LTCMatrix ltc;
            public float3 V;
            public float alpha;
            public float3x3 invM;
            public float detM;

            public unsafe void Execute(int index) {
                ComputeErrorParallel(errors, index, in ltc, V, alpha, invM, detM);
            }
        }
        public static unsafe double* errors = null;

        /// <summary>
        /// Row j fixes the second sample coordinate at (j + 0.5)/NSamples while i sweeps the first.
        /// Each step draws one direction from the LTC and one from GGX, and adds |GGX − LTC|³
        /// divided by the sum of both pdfs. The LTC pdf is its value divided by magnitude.
        /// </summary>
        private static unsafe void ComputeErrorParallel(double* errors, int j, in LTCMatrix ltc, float3 V, float alpha, float3x3 invM, float detM) {
            double error = 0.0f;

            for (var i = 0; i < NSamples; ++i) {
                var xi0 = (i + 0.5f) / NSamples;
                var xi1 = (j + 0.5f) / NSamples;

                var L0 = LTCMatrix.Sample(in ltc, new float2(xi0, xi1));

                var value1 = GGXIsotropicDistribution.Eval(V, L0, alpha, out var pdf1);

                var value0 = LTCMatrix.Eval(in ltc, invM, detM, L0);
                var pdf0 = value0 / ltc.magnitude;

                double error0 = abs(value1 - value0);
                error0 = error0 * error0 * error0;

                error += error0 / (pdf0 + pdf1);

                var L1 = GGXIsotropicDistribution.Sample(V, new float2(xi0, xi1), alpha);

                var value2 = GGXIsotropicDistribution.Eval(V, L1, alpha, out var pdf2);

                var value3 = LTCMatrix.Eval(in ltc, invM, detM, L1);
                var pdf3 = value3 / ltc.magnitude;

                double error1 = abs(value2 - value3);
                error1 = error1 * error1 * error1;

                error += error1 / (pdf3 + pdf2);
            }
            errors[j] = error;
        }

        private struct FitLTC {
            public LTCMatrixPoints points;
            public float magnitude;
            public float fresnel;
            public LTCMatrixAxis axises;
            public bool isotropic;
            public float3 V;
            public float alpha;
        }

        /// <summary>
        /// Nelder-Mead callback: userData is the FitLTC on Fit's stack, read by reference, and the
        /// clamped candidate is written back into it before the error is measured.
        /// </summary>
        private static unsafe float ComputeErrorFromPoint(void* userData, float* points) {
            ref var fitData = ref UnsafeUtility.AsRef<FitLTC>(userData);

            fitData.points = ComputePoints(points, fitData.isotropic);

            var ltc = LTCMatrix.Create(fitData.magnitude, fitData.fresnel, fitData.axises, fitData.points);

            return ComputeErrorWithJob(in ltc, fitData.V, fitData.alpha);
        }

        /// <summary>
        /// points must hold three floats when anisotropic and one when isotropic. m11 and m22 are
        /// clamped to at least 1e-7 while m13 is left unclamped; for example, (-0.2, 0.5, 0.3)
        /// becomes m11 = 1e-7, m22 = 0.5, m13 = 0.3.
        /// </summary>
        private static unsafe LTCMatrixPoints ComputePoints(float* points, bool isotropic) {
            var ltc = new LTCMatrixPoints();

            if (isotropic) {
                ltc.m11 = max(*points, 1e-7f);
                ltc.m22 = ltc.m11;
                ltc.m13 = 0.0f;
            } else {
                ltc.m11 = max(*points, 1e-7f);
                ltc.m22 = max(*(points + 1), 1e-7f);
                ltc.m13 = *(points + 2);
            }
            return ltc;
        }

        /// <summary>
        /// Starts from startPoints. With isotropic set, only the first coordinate matters, since
        /// ComputePoints copies m11 into m22 and zeroes m13. fitData lives on this method's stack,
        /// so the pointer given to NelderMead is valid only during this call.
        /// </summary>
        private static unsafe LTCMatrixPoints Fit(in LTCMatrixPoints startPoints, LTCMatrixAxis axises, float magnitude, 
            float fresnel, float3 V,  float alpha, float epsilon = 0.05f, bool isotropic = false) {
            NelderPoint point0 = default;

            point0[0] = startPoints.m11;
            point0[1] = startPoints.m22;
            point0[2] = startPoints.m13;

            var fitData = new FitLTC {
                points = startPoints,
                magnitude = magnitude,
                fresnel = fresnel,
                axises = axises,
                isotropic = isotropic,
                V = V,
                alpha = alpha,
            };

            NelderMead(point0, epsilon, 1e-5f, 100, &ComputeErrorFromPoint, &fitData, out var p0, out var _);

            // The best point goes through ComputePoints again, so the returned parameters obey the
            // same clamps as every evaluated candidate.
            return ComputePoints(p0.e, isotropic);
        }
        #endregion
    }
}
