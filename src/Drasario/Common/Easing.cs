/*
 * Maps a linear progress value onto eased curves in in, out and in-out forms: step, linear, sine,
 * powers 2 to 5, bounce and elastic. The public methods clamp the step to [0, 1] and switch on
 * EasingType into private nested classes, each holding the formulas for one curve family; an
 * unhandled type throws NotImplementedException. Ease blends the raw step toward an eased one, and
 * EaseWithReturn plays a curve out and back.
 */
using System;
using UnityEngine;

namespace Drasario.Common {
    public static class Easing {
        private static class Sine {
            /// <summary>
            /// This is 1 - cos(s·π/2) written as a shifted sine, so it starts flat at 0 and reaches
            /// 1 at s = 1.
            /// </summary>
            public static float EaseIn(float s) => (float)Math.Sin(s * MathHelper.HalfPi - MathHelper.HalfPi) + 1;
            public static float EaseOut(float s) => (float)Math.Sin(s * MathHelper.HalfPi);

            public static float EaseInOut(float s) => (float)(Math.Sin(s * MathHelper.Pi - MathHelper.HalfPi) + 1) / 2;
        }

        private static class Power {
            public static float EaseIn(float s, int power) => (float)Math.Pow(s, power);

            /// <summary>
            /// Equals 1 - (1 - s)^power for both parities: for odd powers (s - 1)^power is already
            /// negative, and for even powers the -1 factor supplies the sign.
            /// </summary>
            public static float EaseOut(float s, int power) => (float)(Math.Pow(s - 1, power) * (power % 2 == 0 ? -1 : 1) + 1);

            public static float EaseInOut(float s, int power) {
                // The first half plays EaseIn squeezed into [0, 0.5] and the second plays EaseOut
                // shifted into [0.5, 1]. With power 2 and s = 0.25, EaseIn(0.5) = 0.25, halved to
                // 0.125.
                return s < 0.5 ? EaseIn(s * 2, power) / 2 : EaseOut((s - 0.5f) * 2, power) / 2 + 0.5f;
            }
        }

        private static class Bounce {
            /// <summary>
            /// Mirror of EaseOut, so the bounces come near the start.
            /// </summary>
            public static float EaseIn(float s) => 1 - EaseOut(1 - s);

            /// <summary>
            /// Four parabola arcs with curvature 121/16 = 7.5625, split at 4/11, 8/11 and 10/11.
            /// The last arc gives 7.5625·(1/22)² + 63/64 = 1 at s = 1.
            /// </summary>
            public static float EaseOut(float s) => s < 4 / 11f ? 121 * s * s / 16 :
                                                                  s < 8 / 11f ? 121 / 16f * (s - 6 / 11f) * (s - 6 / 11f) + 3 / 4f :
                                                                  s < 10 / 11.0 ? 121 / 16f * (s - 9 / 11f) * (s - 9 / 11f) + 15 / 16f :
                                                                  121 / 16f * (s - 21 / 22f) * (s - 21 / 22f) + 63 / 64f;

            public static float EaseInOut(float s) => s < 0.5 ? EaseIn(s * 2) / 2 : EaseOut((s - 0.5f) * 2) / 2 + 0.5f;
        }

        private static class Elastic {
            public static float EaseIn(float s) {
                // Returns the endpoints exactly instead of passing them through the oscillating
                // formula.
                if (s == 0 || s == 1)
                    return s;
                float p = 0.3f;
                float a = 1;
                float st = p / 4;
                // s -= 1 is evaluated before the sine argument, so both the growth 2^(10(s-1)) and
                // the sine use the shifted s. The p/4 offset gives sin(-π/2) at s = 1, so the
                // negated result is 1.
                return -(a * Mathf.Pow(2, 10 * (s -= 1)) * Mathf.Sin((s - st) * (2 * Mathf.PI) / p));
            }

            public static float EaseOut(float s) {
                if (s == 0 || s == 1)
                    return s;
                float p = 0.3f;
                float a = 1;
                float st = p / 4;
                return a * Mathf.Pow(2, -10 * s) * Mathf.Sin((s - st) * (2 * Mathf.PI) / p) + 1;
            }

            public static float EaseInOut(float s) => s < 0.5 ? EaseIn(s * 2) / 2 : EaseOut((s - 0.5f) * 2) / 2 + 0.5f;
        }

        public static float Ease(float linearStep, float acceleration, EasingType type) {
            // Positive acceleration leans toward EaseIn and negative toward EaseOut, by
            // |acceleration|, which Mathf.Lerp clamps to 1. With Quadratic, step 0.5 and
            // acceleration 0.5: Lerp(0.5, 0.25, 0.5) = 0.375. With zero acceleration the step
            // comes back unclamped.
            return Mathf.Lerp(linearStep, acceleration > 0 ? EaseIn(linearStep, type) :
                                          acceleration < 0 ? EaseOut(linearStep, type) : linearStep,
                              Math.Abs(acceleration));
        }

        public static float EaseIn(float linearStep, EasingType type) {
            linearStep = Mathf.Clamp01(linearStep);
            switch (type) {
                case EasingType.Step: return linearStep < .5 ? 0 : 1;
                case EasingType.Linear: return linearStep;
                case EasingType.Sine: return Sine.EaseIn(linearStep);
                case EasingType.Quadratic: return Power.EaseIn(linearStep, 2);
                case EasingType.Cubic: return Power.EaseIn(linearStep, 3);
                case EasingType.Quartic: return Power.EaseIn(linearStep, 4);
                case EasingType.Quintic: return Power.EaseIn(linearStep, 5);
                case EasingType.Bounce: return Bounce.EaseIn(linearStep);
                case EasingType.Elastic: return Elastic.EaseIn(linearStep);
            }
            throw new NotImplementedException();
        }

        public static float EaseOut(float linearStep, EasingType type) {
            linearStep = Mathf.Clamp01(linearStep);
            switch (type) {
                case EasingType.Step: return linearStep < .5 ? 0 : 1;
                case EasingType.Linear: return linearStep;
                case EasingType.Sine: return Sine.EaseOut(linearStep);
                case EasingType.Quadratic: return Power.EaseOut(linearStep, 2);
                case EasingType.Cubic: return Power.EaseOut(linearStep, 3);
                case EasingType.Quartic: return Power.EaseOut(linearStep, 4);
                case EasingType.Quintic: return Power.EaseOut(linearStep, 5);
                case EasingType.Bounce: return Bounce.EaseOut(linearStep);
                case EasingType.Elastic: return Elastic.EaseOut(linearStep);
            }
            throw new NotImplementedException();
        }

        public static float EaseWithReturn(float linearStep, EasingType ease) {
            linearStep = Mathf.Clamp01(linearStep);
            // Folds the step into a triangle 0→1→0 peaking at 0.5, so the curve plays out and
            // back; 0.75 becomes 1 + (0.5 - 0.75)·2 = 0.5.
            return EaseOut(linearStep > .5 ? 1 + (.5f - linearStep) * 2 : linearStep * 2, ease);
        }

        public static float EaseInOut(float linearStep, EasingType easeInType, EasingType easeOutType) {
            linearStep = Mathf.Clamp01(linearStep);
            // Both halves evaluate a full in-out curve at the unscaled step; only the type
            // switches at 0.5.
            if (linearStep < .5)
                return EaseInOut(linearStep, easeInType);
            return EaseInOut(linearStep, easeOutType);
        }

        public static float EaseInOut(float linearStep, EasingType type) {
            linearStep = Mathf.Clamp01(linearStep);
            switch (type) {
                case EasingType.Step: return linearStep < .5 ? 0 : 1;
                case EasingType.Linear: return linearStep;
                case EasingType.Sine: return Sine.EaseInOut(linearStep);
                case EasingType.Quadratic: return Power.EaseInOut(linearStep, 2);
                case EasingType.Cubic: return Power.EaseInOut(linearStep, 3);
                case EasingType.Quartic: return Power.EaseInOut(linearStep, 4);
                case EasingType.Quintic: return Power.EaseInOut(linearStep, 5);
                case EasingType.Bounce: return Bounce.EaseInOut(linearStep);
                case EasingType.Elastic: return Elastic.EaseInOut(linearStep);
            }
            throw new NotImplementedException();
        }
    }
} //end of namespace Drasario.Common
