/*
 * Offline helpers that print numbers to the Unity log: comparisons of normal-distribution
 * approximations and tables of Gaussian blur weights. GenerateGaussianValues prints normalized
 * weights for three kernel sizes, then passes half a Pascal row to GenerateLinearGaussianValues,
 * which merges neighbouring taps into fewer offsets. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

namespace Drasario.Common {
    public static class Gaussian {
        /// <summary>
        /// Logs, for 30 random z in [0, 1), the absolute difference between erf(z) and
        /// GenerateNormalApproxDiff1(z).
        /// </summary>
        public static void GenerateNormalApproxDiff() {
            var random = new Random();
            for (int i = 0; i < 30; ++i) {
                double z = random.NextDouble();

                double v0 = erf(z);
                double v1 = GenerateNormalApproxDiff1(z);
                Debug.Log(z + " = abs(" + v0 + " - " + v1 + ") = " + Math.Abs(v0 - v1));
            }
        }

        public static double GenerateNormalApproxDiff3(double z) {
            // Standard normal density exp(-z²/2)/√(2π).
            return Math.Exp(-z * z / 2.0) / Math.Sqrt(MathHelper.TwoPi);
        }

        public static double GenerateNormalApproxDiff1(double z) {
            double z2 = z * z;
            // Above z² = 55.5 (|z| beyond about 7.45) the result is taken as exactly 1 or 0
            // without summing.
            if (z2 > 55.5) {
                return z > 0 ? 1.0 : 0.0;
            }
            else {
                double result = 0.0;
                double x = 1.0;
                double fact = 3;
                double past;

                // Sums 1 + z²/3 + z⁴/15 + z⁶/105 and so on, each term being the previous one times
                // z² over the next odd number. It stops when adding a term no longer changes the
                // double.
                do {
                    past = result;
                    result += x;
                    x = x * z2 / fact;
                    fact += 2;
                } while (result != past);

                // 8·atan(1) is 2π, so this is 0.5 + z·sum·exp(-z²/2)/√(2π), the normal cumulative
                // probability at z.
                return z * result / Math.Pow(8 * Math.Atan(1) * Math.Exp(z2), 0.5) + 0.5;
            }
        }

        public static double erf(double x) {
            // constants
            double a1 = 0.254829592;
            double a2 = -0.284496736;
            double a3 = 1.421413741;
            double a4 = -1.453152027;
            double a5 = 1.061405429;
            double p = 0.3275911;

            // Save the sign of x
            int sign = 1;
            // The polynomial below is for x ≥ 0; since erf is odd, the sign is reapplied at the
            // end.
            if (x < 0)
                sign = -1;
            x = Math.Abs(x);

            // A&S formula 7.1.26
            double t = 1.0 / (1.0 + p * x);
            double y = 1.0 - (((((a5 * t + a4) * t) + a3) * t + a2) * t + a1) * t * Math.Exp(-x * x);

            return sign * y;
        }

        public static double GenerateNormalApproxDiff2(double x) {
            double a, b, c;
            b = 0;
            c = x;
            a = x;
            double x22 = x * x;
            double q = 1;

            while (a != b) {
                // The same series in one statement. b keeps the old sum, c becomes the next term,
                // and q runs 3, 5, 7 and on; the loop ends once the sum stops changing.
                a = (b = a) + (c = c * (x22 / (q = q + 2)));
            }

            return .5 + a * Math.Exp(-.5 * x22 - Math.Log(2 * Math.PI) / 2);
        }

        public static void GenerateGaussianValues() {
            GenerateGaussianValues(5, 2, 3.5f);
            GenerateGaussianValues(7, 3, 2.5f);
            GenerateGaussianValues(9, 4, 3);

            //Generate linear ones
            GenerateLinearGaussianValues(GeneratePascalRow(24));
        }

        public static void GenerateGaussianValues(int iterationCount, int numBlurPixelsPerSide, float sigma) {
            float blurSize = (float)1;
            UnityEngine.Vector3 incrementalGaussian;
            // x, y and z start as G(0), exp(-1/(2σ²)) and its square. Each step multiplies x by
            // exp(-(2i+1)/(2σ²)), so after i steps x is G(0)·exp(-i²/(2σ²)) without an Exp call
            // per tap.
            incrementalGaussian.x = 1.0f / (UnityEngine.Mathf.Sqrt(MathHelper.TwoPi) * sigma);
            incrementalGaussian.y = UnityEngine.Mathf.Exp(-0.5f * blurSize * blurSize / (sigma * sigma));
            incrementalGaussian.z = incrementalGaussian.y * incrementalGaussian.y;

            float[] gaussianCoefficients = new float[numBlurPixelsPerSide + 1];
            float coefficientSum = 0.0f;
            for (int i = 0; i <= numBlurPixelsPerSide; ++i) {
                gaussianCoefficients[i] = incrementalGaussian.x;
                // The kernel is mirrored, so the center tap counts once and each side tap twice;
                // with 2 taps per side the sum is c0 + 2c1 + 2c2.
                if (i == 0) {
                    coefficientSum += incrementalGaussian.x;
                }
                else {
                    coefficientSum += incrementalGaussian.x * 2.0f;
                }
                incrementalGaussian.x *= incrementalGaussian.y;
                incrementalGaussian.y *= incrementalGaussian.z;
            }

            string str = "Gaussian " + iterationCount + " = ";
            for (int i = 0; i <= numBlurPixelsPerSide; ++i) {
                float r = gaussianCoefficients[i] / coefficientSum;
                str += r.ToString("0.00000000") + " ";
            }
            Debug.Log(str + " coefficientSum = " + coefficientSum);
        }

        public static float[] GeneratePascalRow(int rowCount) {
            // An odd count is raised to the next even one so the row has a single center entry.
            if (rowCount % 2 != 0) {
                rowCount += 1;
            }
            float[] row = new float[rowCount + 1];
            //Generate pascal row
            row[0] = 1.0f;
            for (int i = 1; i < (rowCount / 2) + 1; ++i) {
                // Each binomial comes from the previous one: C(n, i) = C(n, i-1)·(n-i+1)/i. For n
                // = 4 this gives 1, 4, 6.
                row[i] = row[i - 1] * (float)(rowCount - i + 1) / (float)(i);
            }
            for (int i = (rowCount / 2) + 1; i < rowCount; ++i) {
                row[i] = row[rowCount - i];
            }

            float[] halfRow = new float[rowCount / 2 + 1];
            Array.Copy(row, halfRow, rowCount / 2 + 1);
            // Keeps entries 0 to n/2 and reverses them so the center comes first; n = 4 returns 6,
            // 4, 1.
            Array.Reverse(halfRow);

            //Center first
            string str = "";
            for (int i = 0; i < halfRow.Length; ++i) {
                str += halfRow[i] + ".0f, ";
            }
            Debug.Log(str);
            return halfRow;
        }

        public static void GenerateLinearGaussianValues(float[] coefficients) {
            float weightSum = coefficients[0];
            for (int i = 1; i < coefficients.Length; ++i) {
                weightSum += coefficients[i] * 2.0f;
            }
            //Linear offset
            List<float> offset = new List<float>();
            List<float> weights = new List<float>();
            offset.Add(0);
            weights.Add(coefficients[0] / weightSum);
            // Taps 1 and 2, then 3 and 4, and so on, merge into one offset at their weighted mean
            // position, carrying their combined weight. With an even length the last coefficient
            // is left unpaired. For 6, 4, 1: weightSum is 16, the center weight 0.375, and one
            // pair sits at (4·1 + 1·2)/5 = 1.2 with weight 0.3125.
            for (int i = 1; i <= (coefficients.Length - 1) / 2; ++i) {
                int index = (i - 1) * 2 + 1;
                float sum = coefficients[index] + coefficients[index + 1];
                offset.Add((coefficients[index] * index + coefficients[index + 1] * (index + 1)) / sum);
                weights.Add(sum / weightSum);
            }
            string offsetsText = "";
            for (int i = 0; i < offset.Count; ++i) {
                offsetsText += offset[i] + ", ";
            }
            Debug.Log("offset : " + offsetsText);

            string weightsText = "";
            for (int i = 0; i < weights.Count; ++i) {
                weightsText += weights[i] + ", ";
            }
            Debug.Log("weights : " + weightsText);
        }
    }
} //end of namespace Drasario.Common
