/*
 * Holds one light's authored settings and turns them into per-frame GPU data. GetIntensity
 * converts the authored value through LightHelper according to light type. ComputeColor multiplies
 * the linear color, that intensity, the color-temperature tint and camera exposure. Pack hands the
 * result, the camera-relative position and two matrix axes to LightGPUData.Pack, which fills a
 * 48-byte record. The NonSerialized shadow atlas fields are runtime state that OnRegistered and
 * OnUnregistered reset, and GetPunctualBoundingSphere gives spot and area lights a culling sphere
 * that differs from a plain sphere of radius range.
 */
using UnityEngine;
using Unity.Mathematics;
using System;
using Unity.Burst;
using Drasario.Graphics.Shadow;

namespace Drasario.Graphics
{
    [Serializable]
    public struct LightData : IGraphicsObject<LightData>
    {
        /// <summary>
        /// Pack reads column 3 as the position, column 2 negated as the direction and column 0 as
        /// the x axis.
        /// </summary>
        public float4x4 localToWorldMatrix; //the lights transforms.

        public DrasarioLightType type;
        public float lightValue;
        public LightUnit unitType;
        public LightConductorType conductorType;

        public bool useColorTemperature;
        public float colorTemperature;
        public Color color;

        [Min(0.0f)]
        public float range;
        /// <summary>
        /// Full cone angle in degrees; packing and the bounding sphere both use half of it.
        /// </summary>
        [Range(1, 179)]
        public float spotAngle;

        public LightAreaShapeType areaLightShape;
        [Range(10, 179)]
        public float areaShadowConeAngle;
        public Vector2 shapeSize;
        public bool drawEmissivePlane;

        public ShadowType shadowType;
        public ShadowMapRefreshMode shadowMapRefreshMode;
        public ShadowMapSize shadowMapSize;
        public bool useShadowsCaching;
        [Range(0, 1)]
        public float softShadowAmount;

        /// <summary>
        /// Copied straight to the Unity light; the default ~0 has every bit set, so every layer is
        /// included.
        /// </summary>
        public int cullingMask;
        public int renderingLayerMask;
        public LightmapBakeType lightmapBakeType;


        /// <summary>
        /// Written only through ShouldRenderShadowMap, so a request made outside OnDemand refresh
        /// mode is never stored.
        /// </summary>
        bool _refreshShadowMap; //On demand shadow map

        /// <summary>
        /// Each read builds a new value, and because this is an instance property it needs an
        /// existing LightData, such as default(LightData), to be called on.
        /// </summary>
        public LightData Default => new LightData()
        {
            localToWorldMatrix = float4x4.identity, 
            type = DrasarioLightType.Point,
            lightValue = 100f,
            unitType = LightUnit.Lumen,
            conductorType = LightConductorType.Incandescent,
            useColorTemperature = true,
            colorTemperature = 4500f,
            color = Color.white,
            range = 10.0f,
            spotAngle = 30.0f,
            areaLightShape = LightAreaShapeType.Rectangle,
            areaShadowConeAngle = 160.0f,
            shapeSize = Vector2.one,
            drawEmissivePlane = true,
            shadowType = ShadowType.None,
            shadowMapRefreshMode = ShadowMapRefreshMode.Realtime,
            shadowMapSize = ShadowMapSize.Full,
            useShadowsCaching = false,
            softShadowAmount = 0.1f,
            cullingMask = ~0,
            renderingLayerMask = int.MaxValue,
            lightmapBakeType = LightmapBakeType.Realtime,
            _refreshShadowMap = false,
            shadowAtlasHandle = GraphicsShadowAtlas.InvalidHandle,
            shadowAtlasStaticHandle = GraphicsShadowAtlas.InvalidHandle,
            shadowRegistered = false
        };
        public float4x4 LocalToWorldMatrix { get => localToWorldMatrix; set => localToWorldMatrix = value; }

        /// <summary>
        /// NonSerialized, so these three fields come back as false and 0 after deserialization
        /// until OnRegistered sets the handles to GraphicsShadowAtlas.InvalidHandle.
        /// </summary>
        [NonSerialized]
        public bool shadowRegistered;
        [NonSerialized]
        public int shadowAtlasHandle;
        [NonSerialized]
        public int shadowAtlasStaticHandle;


        /// <summary>
        /// Registration and unregistration both clear the shadow state, so a copied struct does not
        /// carry atlas handles from one registration into the next.
        /// </summary>
        public void OnRegistered()
        {
            shadowRegistered = false;
            shadowAtlasHandle = GraphicsShadowAtlas.InvalidHandle;
            shadowAtlasStaticHandle = GraphicsShadowAtlas.InvalidHandle;
        }

        public void OnUnregistered()
        {
            shadowRegistered = false;
            shadowAtlasHandle = GraphicsShadowAtlas.InvalidHandle;
            shadowAtlasStaticHandle = GraphicsShadowAtlas.InvalidHandle;
        }

        /// <summary>
        /// Setting true only takes effect in OnDemand refresh mode and is ignored in other modes,
        /// while setting false always clears the request.
        /// </summary>
        public bool ShouldRenderShadowMap
        {
            get
            {
                return _refreshShadowMap;
            }
            set
            {
                if (value)
                {
                    if(shadowMapRefreshMode == ShadowMapRefreshMode.OnDemand)
                        _refreshShadowMap = true;
                }
                else
                {
                    _refreshShadowMap = false;
                }
            }
        }

        /// <summary>
        /// Directional lights, and any type not listed, return lightValue as given. Example: a 100
        /// lumen point light gives 100 / (4π) ≈ 7.96; in Watt units with Incandescent the watts are
        /// first multiplied by 683 × 0.015. An area light with a shape other than Rectangle throws
        /// NotImplementedException.
        /// </summary>
        public float GetIntensity()
        {
            float intensity = lightValue;
            switch (type)
            {
                case DrasarioLightType.Point: intensity = LightHelper.GetIntensityFromPointLight(lightValue, unitType, conductorType); break;
                case DrasarioLightType.Spot: intensity = LightHelper.GetIntensityFromSpotLight(lightValue, unitType, conductorType, spotAngle); break;
                case DrasarioLightType.Area: intensity = LightHelper.GetIntensityFromAreaLight(lightValue, unitType, conductorType, areaLightShape, shapeSize); break;
            }

            return intensity;
        }

        /// <summary>
        /// Returns white when color temperature is off; otherwise Unity's correlated-temperature
        /// RGB, converted with .gamma before it is multiplied into the linear color.
        /// </summary>
        public Color GetTemperatureMultiplier()
        {
            var multiplier = new Color(1.0f, 1.0f, 1.0f);
            if (useColorTemperature)
            {
                multiplier = Mathf.CorrelatedColorTemperatureToRGB(colorTemperature).gamma;
            }
            return multiplier;
        }

        /// <summary>
        /// Example: white color, a 100 lumen point light, temperature off and exposure 1 give about
        /// 7.96 in each RGB channel.
        /// </summary>
        public Color ComputeColor(float cameraExposure)
        {
            float intensity = GetIntensity();
            return color.linear * intensity * GetTemperatureMultiplier() * cameraExposure;
        }

        public LightGPUData Pack(Vector3 wsCameraPosition, float cameraExposure, bool hasShadows = false, LightmapBakeType bakeType = LightmapBakeType.Realtime)
        {
            // The direction is the negated z column, and the position is made relative to
            // wsCameraPosition before packing.
            Vector3 wsDirection = -localToWorldMatrix.c2.xyz;
            Vector3 wsPosition = (Vector3)localToWorldMatrix.c3.xyz - wsCameraPosition;
            Vector3 xAxis = localToWorldMatrix.c0.xyz;

            Color cColor = ComputeColor(cameraExposure);

            // hasShadows and bakeType pass through unchanged; spotAngle is passed for every type,
            // so point and directional lights also get its half-angle cosine and sine in the
            // cutoff fields.
            LightGPUData.Pack(type, cColor, wsPosition, wsDirection, xAxis, range, shapeSize, spotAngle, hasShadows, bakeType, out LightGPUData lightGpuData);
            return lightGpuData;
        }

        //Punctual light are the only one with a smaller size/influence than their range
        public void GetPunctualBoundingSphere(out Vector3 wsSphereCenter, out float sphereRadius)
        {
            //Default to full sphere sphere
            sphereRadius = range;
            // Point and directional lights keep this sphere, the light position with radius range;
            // area lights add half their larger side, so a 2 by 1 light with range 10 gets radius
            // 11.
            wsSphereCenter = localToWorldMatrix.c3.xyz;

            // The cone has its tip at the light position and length range; the two branches pick a
            // sphere depending on whether the half angle exceeds 45 degrees, that is, spotAngle
            // above 90.
            if(type == DrasarioLightType.Spot)
            {
                // get light cone angles and cosines
                var cosHalfAngle = math.cos(math.radians(spotAngle * 0.5f));
                var sinHalfAngle = math.sin(math.radians(spotAngle * 0.5f));
                // Smallest enclosing sphere of intersection of cone with sphere centered at cone origin
                //We limit this sphere radius to the max range of the spot light
                if (cosHalfAngle < Mathf.Sin(45 * Mathf.Deg2Rad))
                {
                    // Wide cone: the sphere around the cap circle. Example: spotAngle 120 and
                    // range 10 give cosine 0.5 and sine 0.866, so the center moves 5 along the
                    // matrix z axis and the radius becomes 8.66.
                    wsSphereCenter += ((Matrix4x4)localToWorldMatrix).MultiplyVector(Vector3.forward) * (sphereRadius * cosHalfAngle); // shift by dir vector by half of sphere radius
                    sphereRadius = sphereRadius * sinHalfAngle;  // reduce radius by same amount
                }
                else
                {
                    // Narrow cone: a sphere through the apex with its center on the axis. Example:
                    // spotAngle 60 and range 10 give cosine 0.866, radius 10 × 0.5 / 0.866 ≈ 5.77,
                    // and the center moves 5.77 along the z axis.
                    sphereRadius = sphereRadius * 0.5f / cosHalfAngle; // radius of sphere
                    wsSphereCenter += ((Matrix4x4)localToWorldMatrix).MultiplyVector(Vector3.forward) * sphereRadius; // shift by dir vector by sphere radius amount
                }
            }
            else if(type == DrasarioLightType.Area)
            {
                //Approximation for rectangle light for now
                sphereRadius = sphereRadius + Mathf.Max(shapeSize.y * 0.5f, shapeSize.x * 0.5f);
            }
        }
    }

    /// <summary>
    /// Its fields total 48 bytes, two float3 and six 4-byte values, which is what GetSize reports,
    /// so a field change must be matched there.
    /// </summary>
    [BurstCompile]
    public struct LightGPUData
    {
        /// <summary>
        /// Position relative to the camera, as computed in LightData.Pack.
        /// </summary>
        public float3 rwsPosition;
        public float range;

        public float3 color;
        /// <summary>
        /// Area lights store width and height in these two fields; all other types store the cosine
        /// and sine of half the spot angle.
        /// </summary>
        public float cutoffOrSizeX;
        public float sinCutoffOrSizeY;
        /// <summary>
        /// Each axis is encoded into one uint by GraphicsGeometryHelper.PackAxis using the grid
        /// constants below.
        /// </summary>
        public uint wsDirectionOcta;
        public uint xAxisOcta;
        public uint parameters;

        const uint OctahedronBits = 0x20;
        const uint OctahedronBitsPerRow = 0x10;
        /// <summary>
        /// 2^16 steps per component, so two components fit in the 32 bits of one uint; the stride
        /// is the largest index, 65535.
        /// </summary>
        const uint OctahedronGridSize = 0x00010000;//(1u << OctahedronBitsPerRow);
        const uint OctahedronGridStride = 0x0000FFFF; //OctahedronGridSize - 1;

        /// <summary>
        /// parameters keeps the light type in its low four bits and the shadow flag in the next bit
        /// up.
        /// </summary>
        const uint ParametersTypeMask = 0xfu;
        const uint ParametersHasShadowBit = 0x10u;

        public static int GetSize() => 48;


        [BurstCompile]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static void Pack(DrasarioLightType type, in Color color, in float3 rwsPosition, in float3 wsDirection, in float3 xAxis, float radius, in float2 shapeSize, float spotAngle, bool hasShadows, LightmapBakeType bakeType, out LightGPUData data)
        {
            data.rwsPosition = rwsPosition;
            data.range = radius;

            //color
            data.color = (Vector3)(Vector4)color;

            if (type == DrasarioLightType.Area)
            {
                data.cutoffOrSizeX = shapeSize.x;
                data.sinCutoffOrSizeY = shapeSize.y;
            }
            else
            {
                // Half the spot angle in radians; a spotAngle of 30 gives cosine 0.966 and sine
                // 0.259.
                var angleAlpha = math.radians(spotAngle) * 0.5f;
                // cutoffOrSizeX = cosine of spot light outer angle
                data.cutoffOrSizeX = math.cos(angleAlpha);
                // cutoffOrSizeY = sine of spot light outer angle
                data.sinCutoffOrSizeY = math.sin(angleAlpha);
            }


            GraphicsGeometryHelper.PackAxis(wsDirection, OctahedronGridStride, OctahedronGridSize, out data.wsDirectionOcta);
            GraphicsGeometryHelper.PackAxis(xAxis, OctahedronGridStride, OctahedronGridSize, out data.xAxisOcta);

            // Type values above 15 would lose their high bits through the mask.
            data.parameters = (uint)type & ParametersTypeMask;
            data.parameters |= hasShadows ? ParametersHasShadowBit : 0x0u;
            data.parameters |= ((uint)bakeType & 0x3u) << 4;
        }
    }
}
