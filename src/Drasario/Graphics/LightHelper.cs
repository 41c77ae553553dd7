using System;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    /// <summary>
    /// Converts physical light units into the intensity handed to lights. Nit input always passes
    /// through unchanged.
    /// </summary>
    public static class LightHelper
    {
        /// <summary>
        /// Return the intensity in candela based on the unit type used
        /// </summary>
        /// <param name="unitType">The type to convert from</param>
        /// <param name="conductorType">The type of conductor, it will be used if the use wants to display Watt</param>
        /// <returns>The value in Candela</returns>
        public static float GetIntensityFromPointLight(float value, LightUnit unitType, LightConductorType conductorType)
        {
            switch (unitType)
            {
                // Watts go through lumens first, so the result depends on the conductor's
                // efficiency; an unknown conductor gives zero.
                case LightUnit.Watt:
                    return ConvertPointLightLumenToNits(ConvertWattsToLumen(value, conductorType));
                case LightUnit.Lumen:
                    return ConvertPointLightLumenToNits(value);
                case LightUnit.Nit:
                    return value;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Return the intensity in candela based on the unit type used
        /// </summary>
        /// <param name="unitType">The type to convert from</param>
        /// <param name="conductorType">The type of conductor, it will be used if the use wants to display Watt</param>
        /// <returns>The value in Candela</returns>
        public static float GetIntensityFromSpotLight(float value, LightUnit unitType, LightConductorType conductorType, float spotAngle)
        {
            switch (unitType)
            {
                case LightUnit.Watt:
                    // Spot angles arrive in degrees and use the exact cone solid angle. Example:
                    // 60 degrees gives 2*(1-cos 30)*PI, about 0.842 sr.
                    return ConvertSpotLightLumenToNits(ConvertWattsToLumen(value, conductorType), spotAngle * Mathf.Deg2Rad, true);
                case LightUnit.Lumen:
                    return ConvertSpotLightLumenToNits(value, spotAngle * Mathf.Deg2Rad, true);
                case LightUnit.Nit:
                    return value;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Return the intensity in candela based on the unit type used
        /// </summary>
        /// <param name="unitType">The type to convert from</param>
        /// <param name="conductorType">The type of conductor, it will be used if the use wants to display Watt</param>
        /// <param name="shape">The shape of the light</param>
        /// <param name="shapeSize">The size of the light (x:width, y:height)</param>
        /// <returns>The value in Candela</returns>
        public static float GetIntensityFromAreaLight(float value, LightUnit unitType, LightConductorType conductorType, LightAreaShapeType shape, float2 shapeSize)
        {
            //Only support rectangle for now
            switch (shape)
            {
                // Any area shape other than Rectangle throws before the unit is even looked at.
                case LightAreaShapeType.Rectangle: break;
                default:
                    throw new NotImplementedException();
            }

            switch (unitType)
            {
                case LightUnit.Watt:
                    return ConvertRectLightLumenToNits(ConvertWattsToLumen(value, conductorType), shapeSize.x, shapeSize.y);
                case LightUnit.Lumen:
                    return ConvertRectLightLumenToNits(value, shapeSize.x, shapeSize.y);
                case LightUnit.Nit:
                    return value;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Return the luminous efficiency of a system given its conductor type
        /// </summary>
        public static float GetLuminousEfficiency(LightConductorType type)
        {
            switch (type)
            {
                // Efficiency as a fraction of 683 lm/W. Example: a 60 W incandescent gives
                // 60*683*0.015, about 615 lm.
                case LightConductorType.LED: return 0.25f;
                case LightConductorType.Fluorescent: return 0.12f;
                case LightConductorType.Halogen: return 0.026f;
                case LightConductorType.Incandescent: return 0.015f;
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Convert Watts to Lumen
        /// </summary>
        public static float ConvertWattsToLumen(float watts, float efficiency)
        {
            // 683 lm/W is the luminous efficacy of 555 nm light, the upper bound.
            return watts * 683.0f * efficiency;
        }

        /// <summary>
        /// Convert Watts to Lumen based on the conductor type
        /// </summary>
        public static float ConvertWattsToLumen(float watts, LightConductorType type)
        {
            float efficiency = GetLuminousEfficiency(type);
            return ConvertWattsToLumen(watts, efficiency);
        }

        /// <summary>
        /// Convert Lumen to Watt
        /// </summary>
        public static float ConvertLumenToWatts(float lumen, float effiency)
        {
            // Zero efficiency, as for an unknown conductor, divides by zero and gives infinity or
            // NaN.
            return lumen / (683.0f * effiency);
        }

        /// <summary>
        /// Convert Lumen to Watt based on the ocnductor type
        /// </summary>
        public static float ConvertLumenToWatts(float lumen, LightConductorType type)
        {
            float efficiency = GetLuminousEfficiency(type);
            return ConvertLumenToWatts(lumen, efficiency);
        }

        /// <summary>
        /// Convert Lumen to Candela
        /// </summary>
        public static float ConvertLumenToCandela(float lumen, float steradians)
        {
            // A zero solid angle yields infinity.
            return lumen / steradians;
        }

        /// <summary>
        /// Convert Candela to Lumen
        /// </summary>
        public static float ConvertCandelaToLumen(float candela, float steradians)
        {
            return candela * steradians;
        }

        /// <summary>
        /// Convert Lux to Candela at distance d
        /// </summary>
        public static float ConvertLuxToCandela(float lux, float distance)
        {
            return lux * distance * distance;
        }

        /// <summary>
        /// Convert Candela to Lux at distance r.
        /// </summary>
        public static float ConvertCandelaToLux(float candela, float distance)
        {
            // Inverse square law; a distance of zero yields infinity.
            return candela / (distance * distance);
        }

        /// <summary>
        /// Convert Candela to Nits
        /// </summary>
        public static float ConvertCandelaToNits(float candela, float area)
        {
            return candela / area;
        }

        /// <summary>
        /// Convert Nits to Candela
        /// </summary>
        public static float ConvertNitsToCandela(float nits, float area)
        {
            return nits * area;
        }

        #region EV 100

        /// <summary>
        /// Convert EV100 to nits
        /// </summary>
        public static float ConvertEV100ToNits(float ev100)
        {
            // Example: EV100 3 gives 1 nit and EV100 13 gives 1024 nits; this is the inverse of
            // ConvertNitsToEV100.
            return math.pow(2.0f, ev100 - 3.0f);
        }

        /// <summary>
        /// Convert nits to EV100
        /// </summary>
        public static float ConvertNitsToEV100(float nits)
        {
            // Zero nits gives negative infinity.
            return math.log2(nits) + 3.0f;
        }

        /// <summary>
        /// Convert EV 100 to Luminance of a punctual light in cd/m^2 (for point and spot lights)
        /// </summary>
        public static float ConvertPunctualEV100ToCandela(float ev100)
        {
            return ConvertEV100ToNits(ev100);
        }

        /// <summary>
        /// Convert EV (at 100 iso) to Luminance in lux at distance d for a punctual light
        /// </summary>
        public static float ConvertPunctualEV100ToLux(float ev100, float distance)
        {
            return ConvertCandelaToLux(ConvertPunctualEV100ToCandela(ev100), distance);
        }

        /// <summary>
        /// Convert Luminance of a punctual light in cd/m^2 (for point and spot lights) to EV 100
        /// </summary>
        public static float ConvertPunctualCandelaToEV100(float candela)
        {
            return ConvertNitsToEV100(candela);
        }

        /// <summary>
        /// Convert Luminance in lux at distance r for a punctual light to EV at 100 iso
        /// </summary>
        public static float ConvertPunctualLuxToEV100(float lux, float distance)
        {
            return ConvertPunctualCandelaToEV100(ConvertLuxToCandela(lux, distance));
        }
        #endregion

        /// <summary>
        /// Return the candela for the point light
        /// </summary>
        public static float ConvertPointLightLumenToCandela(float lumen)
        {
            // A point light spreads over the full sphere of 4*PI sr. Example: 1000 lm gives about
            // 79.6 cd.
            return ConvertLumenToCandela(lumen, 4.0f * math.PI);
        }

        /// <summary>
        /// Return the Nits for the point light
        /// </summary>
        public static float ConvertPointLightLumenToNits(float lumen)
        {
            // For punctual lights the value passed on as nits equals the candela value.
            return ConvertPointLightLumenToCandela(lumen);
        }

        /// <summary>
        /// Convert candela to lumen for a point light
        /// </summary>
        public static float ConvertPointLightCandelaToLumen(float candela)
        {
            return ConvertCandelaToLumen(candela, 4.0f * math.PI);
        }

        /// <summary>
        /// Convert lumen to candela for a spot light
        /// </summary>
        public static float ConvertSpotLightLumenToCandela(float lumen, float angle, bool exact)
        {
            float steradians = GetSpotLightSteradians(angle, exact);
            return ConvertLumenToCandela(lumen, steradians);
        }

        /// <summary>
        /// Convert lumen to nits for a spot light
        /// </summary>
        public static float ConvertSpotLightLumenToNits(float lumen, float angle, bool exact)
        {
            return ConvertSpotLightLumenToCandela(lumen, angle, exact);
        }

        /// <summary>
        /// Convert candela to lumen for a spot light
        /// </summary>
        public static float ConvertSpotLightCandelaToLumen(float lumen, float angle, bool exact)
        {
            float steradians = GetSpotLightSteradians(angle, exact);
            return ConvertCandelaToLumen(lumen, steradians);
        }

        /// <summary>
        /// Compute the spot light solid angle from a given cone angle in radian
        /// </summary>
        public static float GetSpotLightSteradians(float angle, bool exact)
        {
            if (!exact)
            {
                // The approximate form treats every cone as PI sr, whatever its angle.
                return math.PI;
            }

            // Exact solid angle of a cone with full angle `angle`: 2*PI*(1-cos(angle/2)).
            return 2.0f * (1.0f - math.cos(angle * 0.5f)) * math.PI;
        }

        /// <summary>
        /// Return the Nits for a rectangular light
        /// </summary>
        public static float ConvertRectLightLumenToNits(float lumen, float width, float height)
        {
            // Lumens are spread over area*PI, as for a Lambertian emitter. Example: 1000 lm on a
            // 1x1 rect gives about 318 nits.
            float area = width * height * math.PI;
            return lumen / area;
        }

        /// <summary>
        /// Convert Nits back to luemn for a rect light
        /// </summary>
        public static float ConvertRectLightNitsToLumen(float nits, float width, float height)
        {
            float area = width * height * math.PI;
            return nits * area;
        }

        public static float ConvertSphereLightLumenToNits(float lumen, float radius)
        {
            // Lambertian sphere: surface area 4*PI*r^2 times PI.
            float area = 4.0f * radius * radius * math.PI * math.PI; // 4.PI.Â²
            return lumen / area;
        }

        public static float ConvertSphereLightNitsToLumen(float nits, float radius)
        {
            float area = 4.0f * radius * radius * math.PI * math.PI; // 4.PI.Â²
            return nits * area;
        }

        public static float ConvertDiskLightLumenToNits(float lumen, float radius)
        {
            // One-sided disk: area PI*r^2 times PI.
            float area = radius * radius * math.PI * math.PI; // PI.Â²
            return lumen / area;
        }

        public static float ConvertDiskLightNitsToLumen(float nits, float radius)
        {
            float area = radius * radius * math.PI * math.PI; // PI.Â²
            return nits * area;
        }

        public static float ConverTubeLightLumenToNits(float lumen, float width)
        {
            // Approximation that scales only with the width.
            float area = 4.0f * math.PI * width;
            return lumen / area;
        }

        public static float ConverTubeLightNitsToLumen(float nits, float width)
        {
            float area = 4.0f * math.PI * width;
            return nits * area;
        }
    }
}
