using Unity.Mathematics;

namespace Drasario.Graphics
{
    public struct Fresnel
    {
        /// <summary>
        /// From COD.
        /// </summary>
        public static float3 Schlick(float3 SpecularColor, float3 E, float3 H)
        {
            return Schlick(SpecularColor, math.dot(E, H));
        }

        /// <summary>
        /// F0 + (1−F0)(1−cosθ)^5. For example, with F0 of 0.04 and cos of 0.5, the result is about
        /// 0.07.
        /// </summary>
        public static float3 Schlick(float3 SpecularColor, float EdotH)
        {
            return SpecularColor
                 + (1f - SpecularColor) * math.pow(1f - math.saturate(EdotH), 5f);
        }

        public static float Schlick(float EdotH)
        {
            // This returns only the Fresnel weight (1−cosθ)^5. Negative cosines are clamped, so
            // the weight is at most 1.
            return math.pow(1 - math.max(EdotH, 0f), 5f);
        }

        /// <summary>
        /// Schlick's approximation with total internal reflection.
        /// </summary>
        /// <param name="nt">Refractive index on the other side.</param>
        /// <param name="ni">Refractive index on the current surface.</param>
        /// <param name="n">Surface normal direction.</param>
        /// <param name="i">Incoming direction.</param>
        /// <returns>Amount of reflected light.</returns>
        public static float SchlickTIR(float nt, float ni, float3 n, float3 i)
        {
            // For example, with indices 1.5 and 1.0, ro is 0.2 and F0 is 0.04.
            var ro = (nt - ni) / (nt + ni);
            ro *= ro; // F0 is ((n1 - n2) / (n1 + n2))^2

            var cosTheta = math.dot(n, i);
            // Coming from the denser medium, cosTheta is replaced with the transmitted angle, and
            // past the critical angle all light is reflected.
            if (ni > nt)
            {
                var ratio = ni / nt;
                var sinT2 = ratio * ratio * (1.0f - cosTheta * cosTheta);

                // total internal reflection
                if (sinT2 > 1f)
                    return 1f;

                cosTheta = math.sqrt(1f - sinT2);
            }

            return ro + (1f - ro) * math.pow(1f - cosTheta, 5f);
        }
    }
}
