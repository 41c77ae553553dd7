/*
 * Fits LTC parameters. ComputeErrorWithJob measures how far a given LTCMatrix is from the GGX lobe
 * for one view direction and roughness, and NelderMead minimises an objective passed as a function
 * pointer with opaque user data. The error pass fills a static errors buffer, one row per job
 * index, and the job is completed before the rows are summed.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Graphics.Lights {
    public partial struct LTC {
        private unsafe partial struct NelderPoint {
            /// <summary>
            /// Gives indexed access to the point's coordinates in e.
            /// </summary>
            public float this[int index] {
                get => e[index];
                set => e[index] = value;
            }
        }

        /// <summary>
        /// Error between the fitted LTC and the GGX lobe over an NSamples x NSamples stratified grid;
        /// each row is one job index writing errors[row], and the rows are summed and averaged here.
        /// </summary>
        private static unsafe float ComputeErrorWithJob(in LTCMatrix ltc, float3 V, float alpha) {
            // TimeStart and TimeStop are optional timing hooks; each is called only when it is
            // set.
            if (TimeStart != null) TimeStart(TimeConsumingFunction.ComputeError);

            // The row buffer of NSamples doubles is allocated once and kept for all later calls.
            if (errors == null) {
                errors = (double*)UnsafeUtility.Malloc(sizeof(double) * NSamples, UnsafeUtility.AlignOf<double>(), Allocator.Persistent);
            }

            var job = new ComputeErrorJobFor {
                errors = errors,
                ltc = ltc,
                V = V,
                alpha = alpha,
                invM = inverse(ltc.M),
                detM = abs(determinant(ltc.M)),
            };
            // One row per job index with a batch size of 1; Complete blocks until every row has
            // written its entry.
            job.ScheduleParallel(NSamples, 1, default).Complete();

            double error = 0.0;
            for (var j = 0; j < NSamples; ++j) {
                error += errors[j];
            }

            if (TimeStop != null) TimeStop(TimeConsumingFunction.ComputeError);

            // Divides by NSamples squared, the number of grid samples, to give the mean error.
            return (float)(error / (NSamples * NSamples));
        }

        /// <summary>
        /// Downhill simplex minimisation of objective over NelderPoint.DIM values: the simplex starts
        /// at start and start + delta on each axis, and stops when the lowest and highest values are
        /// within tolerance of each other or after maxIterations.
        /// </summary>
        private static unsafe void NelderMead(NelderPoint start, float delta, float tolerance, int maxIterations,
            delegate*<void*, float*, float> objective, void* userData, out NelderPoint pmin, out float fmin) {
            const float reflect = 1.0f;
            const float expand = 2.0f;
            const float contract = 0.5f;
            const float shrink = 0.5f;
            // The simplex has one more point than the DIM coordinates.
            const int pointCount = NelderPoint.DIM + 1;

            var s = stackalloc NelderPoint[pointCount];
            var f = stackalloc float[pointCount];

            for (var i = 0; i < pointCount; ++i) {
                s[i] = start;
                // Point i moves along axis i - 1, so point 0 is start itself.
                if (i > 0) s[i].e[i - 1] += delta;
            }

            for (var i = 0; i < pointCount; ++i) {
                f[i] = objective(userData, s[i].e);
            }

            var lo = 0;
            for (var iteration = 0; iteration < maxIterations; ++iteration) {
                // Lowest, highest and next highest points.
                lo = 0;
                var hi = 0;
                var nh = 0;
                // nh starts at 0 along with hi, so a point pushed down from hi becomes the next
                // highest.
                for (var i = 1; i < pointCount; ++i) {
                    if (f[i] < f[lo]) lo = i;
                    if (f[i] > f[hi]) {
                        nh = hi;
                        hi = i;
                    } else if (f[i] > f[nh]) {
                        nh = i;
                    }
                }

                var a = abs(f[lo]);
                var b = abs(f[hi]);
                // Relative stop test. E.g. a lowest of 1.0 and a highest of 1.01 with tolerance
                // 0.02: 0.02 is below 2.01 * 0.02, so the loop ends.
                if (2.0f * abs(a - b) < (a + b) * tolerance) break;

                // Centroid of every point but the worst.
                NelderPoint o = default;
                for (var i = 0; i < pointCount; ++i) {
                    if (i == hi) continue;
                    for (var d = 0; d < NelderPoint.DIM; ++d) o.e[d] += s[i].e[d];
                }
                // Divides by DIM because pointCount - 1 points were summed.
                for (var d = 0; d < NelderPoint.DIM; ++d) o.e[d] /= NelderPoint.DIM;

                NelderPoint r = default;
                // Reflects the worst point through the centroid.
                for (var d = 0; d < NelderPoint.DIM; ++d) r.e[d] = o.e[d] + reflect * (o.e[d] - s[hi].e[d]);
                var fr = objective(userData, r.e);

                // The reflection is kept when it beats the next highest point; when it also beats
                // the best, an expansion twice as far is tried and kept only if it is lower still.
                if (fr < f[nh]) {
                    if (fr < f[lo]) {
                        NelderPoint e = default;
                        for (var d = 0; d < NelderPoint.DIM; ++d) e.e[d] = o.e[d] + expand * (o.e[d] - s[hi].e[d]);
                        var fe = objective(userData, e.e);
                        if (fe < fr) {
                            s[hi] = e;
                            f[hi] = fe;
                            continue;
                        }
                    }

                    s[hi] = r;
                    f[hi] = fr;
                    continue;
                }

                NelderPoint c = default;
                // Contracts halfway from the centroid towards the worst point, and keeps that
                // point if it beats the worst.
                for (var d = 0; d < NelderPoint.DIM; ++d) c.e[d] = o.e[d] - contract * (o.e[d] - s[hi].e[d]);
                var fc = objective(userData, c.e);
                if (fc < f[hi]) {
                    s[hi] = c;
                    f[hi] = fc;
                    continue;
                }

                // Shrink every point towards the best one.
                for (var k = 0; k < pointCount; ++k) {
                    if (k == lo) continue;
                    for (var d = 0; d < NelderPoint.DIM; ++d) s[k].e[d] = s[lo].e[d] + shrink * (s[k].e[d] - s[lo].e[d]);
                    f[k] = objective(userData, s[k].e);
                }
            }

            // Returns point lo as found by the last scan of the loop.
            pmin = s[lo];
            fmin = f[lo];
        }
    }
}
