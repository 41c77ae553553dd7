/*
 * Precomputes a two-channel split-sum DFG term by Monte Carlo integration over 1024 Hammersley
 * samples. The view vector lies in the xz-plane with the normal along +z. Each sampled H reflects
 * V into L, and samples with L below the surface add nothing but still count in the average.
 */
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct PreIntegratedDFG
    {
        public static float2 IntegrateGGX(float NdotV, float roughness)
        {
            float3 position_V;
            position_V.x = math.sqrt(1.0f - NdotV * NdotV);
            position_V.y = 0.0f;
            position_V.z = NdotV;

            float2 integrate_val = 0;
            for (uint i = 0; i < 1024; ++i)
            {
                var sequence = RandomSequence.Hammersley(i, 1024);
                float3 H = GGXIsotropicDistribution.Sample(sequence, roughness);
                float3 L = 2.0f * math.dot(position_V, H) * H - position_V;

                float NdotL = Mathf.Clamp01(L.z);
                float NdotH = Mathf.Clamp01(H.z);
                float VdotH = Mathf.Clamp01(Vector3.Dot(H, position_V));

                if (NdotL > 0.0f)
                {
                    float G = GGXIsotropicDistribution.Visibility(NdotV, NdotL, roughness);
                    float G_Vis = 4.0f * G * VdotH * NdotL / NdotH;
                    float Fc = math.pow(1.0f - VdotH, 5);

                    integrate_val.x += Fc * G_Vis;
                    // x collects the Fresnel-weighted part and y the total, so a specular color F0
                    // integrates to F0 * (y - x) + x.
                    integrate_val.y += G_Vis;
                }
            }

            integrate_val /= 1024.0f;
            return integrate_val;
        }
    }
}
