using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public static class IrradianceProbeRemap
    {
        [System.Serializable]
        public struct SHRemapDCScale
        {
            public float l1Scale;
            public float l2Scale;
            public float useHDRP;

            /// <summary>
            /// Picks per-pipeline scales for the L1 and L2 terms; the flag is kept as 1.0 or 0.0 so
            /// the struct stays all floats.
            /// </summary>
            public static SHRemapDCScale Create(bool useHDRP)
            {
                var ret = new SHRemapDCScale();
                if (useHDRP)
                {
                    // HDRP uses reconst_grayness = 2.f for L1 SH.
                    // reconst_grayness_2 = 3.5777086 for L2 SH.
                    ret.l1Scale = 2.0f;
                }
                else
                {
                    // URPv10 uses 0.15 for L1 SH.
                    // L0 * 0.15 * 2 = L1 * scale
                    // scale = L1/L0 * 0.3;
                    // 2.598076 = std::sqrt(0.15 * PI * 4.)
                    ret.l1Scale = 2.598076f;
                }

                if (useHDRP)
                {
                    ret.l2Scale = 3.5777087f;
                }
                else
                {
                    ret.l2Scale = 1.7888544f;
                }

                ret.useHDRP = useHDRP ? 1.0f : 0.0f;
                return ret;
            }
        }

        [System.Serializable]
        public struct SHRemapData
        {
            public RemapType type;
            public SHRemapDCScale dcScale;

            /// <summary>
            /// Copies field by field into an existing value so the caller's instance is updated
            /// through the reference.
            /// </summary>
            public static void Copy(SHRemapData src, ref SHRemapData dst)
            {
                dst.type = src.type;
                dst.dcScale = src.dcScale;
            }
        }

        public enum RemapType
        {
            None = 0,
            DCScale
        }
        // HDRP's reconst_grayness = 2.f for L1 SH. Original slider range 0.1, 10.
        // scale factor = 1.f / gray_ness
        // Dividing total brightness (L0 SH) by 0.1 means we turn total brightness of probe into 10. * L0_HDRP

        public static void ApplyRemapDCScale(ref IrradianceProbeBakeData bakeResult, in SHRemapDCScale dcScaleRemap)
        {
            for (int i = 0; i < bakeResult.shs.Length; ++i)
            {
                SphericalHarmonicsL2 shL2 = bakeResult.shs[i];

                // Index k runs over the three color channels; index 0 is the DC (L0) term, 1..3
                // are L1 and 4..8 are L2.
                for (int k = 0; k < 3; ++k)
                {
                    float dc = shL2[k, 0];
                    // HDRP scale is 1 / DC, while the factor here is DC
                    // We don't know the scale of DC though since it's from all rays
                    if (dc != 0.0f)
                    {
                        for (int j = 1; j <= 3; ++j)
                        {
                            float l1Val;
                            // useHDRP is stored as a float 0 or 1, so it is compared against 0.5
                            // rather than tested as a bool.
                            if (dcScaleRemap.useHDRP > 0.5f)
                            {
                                // Divides by twice the scale and shifts by 0.5 without clamping,
                                // so values can fall outside 0..1; e.g. coefficient 1, dc 0.5,
                                // scale 2 gives 1/2 + 0.5 = 1.0.
                                l1Val = shL2[k, j] / (dc * dcScaleRemap.l1Scale * 2) + 0.5f;
                            }
                            else
                            {
                                l1Val = shL2[k, j];
                                l1Val /= dc * dcScaleRemap.l1Scale;
                                // Maps the ratio from -1..1 to 0..1 and clamps; e.g. coefficient
                                // 0.26, dc 0.1, scale 2.598076 gives ratio about 1.0, stored as
                                // 1.0.
                                l1Val = Mathf.Clamp01(l1Val * 0.5f + 0.5f);
                            }

                            shL2[k, j] = l1Val;
                        }

                        for (int j = 4; j <= 8; ++j)
                        {
                            float l2Val;
                            if (dcScaleRemap.useHDRP > 0.5f)
                            {
                                l2Val = shL2[k, j] / (dc * dcScaleRemap.l2Scale * 2) + 0.5f;
                            }
                            else
                            {
                                l2Val = shL2[k, j];
                                l2Val /= dc * dcScaleRemap.l2Scale;
                                l2Val = Mathf.Clamp01(l2Val * 0.5f + 0.5f);
                            }

                            shL2[k, j] = l2Val;
                        }
                    }
                }

                // SphericalHarmonicsL2 is a struct, so the edited copy has to be written back into
                // the array.
                bakeResult.shs[i] = shL2;
            }
        }
    }
}
