/*
 * Keeps a pool of hidden Unity Light objects that mirror LightData values. Acquire reuses the
 * first free slot or appends one, creating a GameObject only when the slot has none, copies the
 * light settings in and records the slot index as an active ID. Release disables the light and
 * frees the slot without destroying it. Update rebuilds the pool if its root object was destroyed,
 * destroys lights left unused for more than 1000 rendered frames and trims empty slots from the
 * end. Slot indices are the IDs callers hold, so a slot before the last used one is never removed.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Graphics
{
    public class UnityLightPool
    {
        static readonly string _RootGameObjectName = "LightPool";
        static readonly string _LightGameObjectName = "light";
        /// <summary>
        /// Passed to the GameObject constructor so each pooled object is created with a Light
        /// already attached.
        /// </summary>
        static readonly System.Type[] _LightComponents = new[] { typeof(Light) };

        // Used to destroy unused lights.
        static readonly int _ReleaseRendererUnusedFramesThreshold = 1000;

        /// <summary>
        /// One pool slot; its index is the ID callers hold, and its component can outlive the used
        /// flag until Update ages it out.
        /// </summary>
        struct UnityLight
        {
            public bool used;
            public Light component;
            /// <summary>
            /// Rendered frame of the last Acquire or Release; Update compares it with the current
            /// frame to decide when to destroy an unused light.
            /// </summary>
            public int frameIndex;
        }

        Transform _rootNode;
        List<UnityLight> _lights;
        int _lightCount;
        /// <summary>
        /// Slot indices of used lights in acquire order; GetLightID maps 0 to LightsCount - 1 onto
        /// them, and _lightCount tracks the same count.
        /// </summary>
        List<int> _lightIDs;
        public int LightsCount => _lightCount;
        public int GetLightID(int activeIndex) => _lightIDs[activeIndex];

        /// <summary>
        /// Must run before Acquire, which uses _lights without a null check; Update calls it again
        /// when the root is gone.
        /// </summary>
        public void Create()
        {
            var gameObject = new GameObject(_RootGameObjectName);
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            // This replaces the flags set just above, so the root ends as DontSave and
            // NotEditable.
            gameObject.hideFlags = HideFlags.DontSave | HideFlags.NotEditable;

            _rootNode = gameObject.transform;
            _rootNode.parent = GraphicsGameObjectContainer.Root;
            _lights = new List<UnityLight>();
            _lightCount = 0;
            _lightIDs = new List<int>();
        }

        /// <summary>
        /// Each part checks for null first, so a call before Create or a second call does no extra
        /// work. DestroyImmediate is used because Object.Destroy is not allowed outside play mode.
        /// </summary>
        public void Destroy()
        {
            if (_lights != null)
            {
                int count = _lights.Count;
                for (int i = 0;  i < count; i++)
                {
                    DestroyLight(_lights[i]);
                }
                _lights = null;
            }

            _lightCount = 0;
            _lightIDs = null;

            if (_rootNode != null)
            {
                Object.DestroyImmediate(_rootNode.gameObject);
                _rootNode = null;
            }
        }

        /// <summary>
        /// Scans for the first unused slot, else appends one. Example: slots [used, free, used]
        /// give ID 1, while three used slots give a new slot and ID 3.
        /// </summary>
        public int Acquire(in LightData lightData)
        {
            int oldSize = _lights.Count;

            int index = 0;
            for (; index < oldSize; ++index)
            {
                if (!_lights[index].used)
                    break;
            }
            if (index >= oldSize)
            {
                _lights.Add(new UnityLight());
                index = oldSize;
            }

            var unityLight = _lights[index];
            // A new slot, or one whose light Update destroyed; Unity's == null is also true for
            // destroyed objects.
            if (unityLight.component == null)
            {
                unityLight = CreateLight();
            }

            unityLight.used = true;
            unityLight.frameIndex = DrasarioRenderPipeline.RenderedFrameIndex;

            DrasarioLightToUnityLight(lightData, unityLight.component);
            unityLight.component.enabled = true;

            // UnityLight is a struct read by value from the list, so the changed copy must be
            // written back.
            _lights[index] = unityLight;

            _lightCount++;
            _lightIDs.Add(index);

            return index;
        }

        /// <summary>
        /// An ID of -1 is ignored. The slot and its GameObject stay in the pool, disabled, for
        /// reuse, and the frame stamp starts the unused-age count.
        /// </summary>
        public void Release(int lightId)
        {
            if (lightId != -1)
            {
                var unityLight = _lights[lightId];
                unityLight.used = false;
                unityLight.component.enabled = false;
                unityLight.frameIndex = DrasarioRenderPipeline.RenderedFrameIndex;
                _lights[lightId] = unityLight;

                _lightCount--;
                _lightIDs.Remove(lightId);
            }
        }

        /// <summary>
        /// An unused slot is logged as an error but its component is still returned, and it may
        /// compare equal to null if already destroyed.
        /// </summary>
        public Light GetLight(int lightId)
        {
            var unityLight = _lights[lightId];
            if (!unityLight.used)
            {
                Common.IDrasarioLogger.LogError<GraphicsLogTag>("UnityLightPool", "This really should not happen.");
            }

            var rendererData = _lights[lightId];
            return rendererData.component;
        }

        public void Update()
        {
            // The root was destroyed from outside and its child lights with it, so the pool is
            // rebuilt empty.
            if (_rootNode == null)
            {
                Destroy();
                Create();
            }

            var count = _lights.Count;
            for (int i = 0; i < count; i++)
            {
                var light = _lights[i];
                // Example: at rendered frame 5000 an unused light stamped 3999 or earlier is
                // destroyed; the slot keeps its entry, and Acquire recreates the light when the
                // slot is reused.
                if (!light.used && light.frameIndex < DrasarioRenderPipeline.RenderedFrameIndex - _ReleaseRendererUnusedFramesThreshold)
                {
                    DestroyLight(light);
                }
            }

            // Only trailing empty slots are removed, since earlier indices may be IDs held by
            // callers.
            for (int i = count - 1; i >= 0; --i)
            {
                var light = _lights[i];
                if (light.used || light.component != null)
                    break;
                _lights.RemoveAt(i);
            }
        }

        /// <summary>
        /// Area lights become point lights. Intensity comes from GetIntensity while color and
        /// temperature are copied as authored, and shadow types other than None and Soft leave the
        /// shadows setting as it was.
        /// </summary>
        public static void DrasarioLightToUnityLight(in LightData light, Light component)
        {
            Matrix4x4 matrix = light.localToWorldMatrix;
            component.transform.position = matrix.GetPosition();
            component.transform.rotation = matrix.rotation;

            switch (light.type)
            {
                case DrasarioLightType.Directional:
                    component.type = UnityEngine.LightType.Directional;
                    break;
                case DrasarioLightType.Point:
                    component.type = UnityEngine.LightType.Point;
                    break;
                case DrasarioLightType.Spot:
                    component.type = UnityEngine.LightType.Spot;
                    break;
                case DrasarioLightType.Area:
                    // We'll draw area lights ourselves, and eventually our own light types (rectangle, ellipse, disk, cylinder, sphere)...
                    component.type = UnityEngine.LightType.Point; // We'll have to scale the intensity for unity light boxes furstum if type point, otherwise cone extents will be incoherent with shape
                    break;
            }

            component.intensity = light.GetIntensity();
            component.useColorTemperature = light.useColorTemperature;
            component.colorTemperature = light.colorTemperature;
            component.color = light.color;
            component.range = light.range;
            component.spotAngle = light.spotAngle;

            switch (light.shadowType)
            {
                case ShadowType.None:
                    component.shadows = UnityEngine.LightShadows.None; break;
                case ShadowType.Soft:
                    component.shadows = UnityEngine.LightShadows.Soft; break;
            }

            component.cullingMask = light.cullingMask;

            component.renderingLayerMask = light.renderingLayerMask;
        }

        /// <summary>
        /// Builds a hidden Light object under the root; the returned slot stays unused until
        /// Acquire marks it.
        /// </summary>
        UnityLight CreateLight()
        {
            var unityLight = new UnityLight();

            unityLight.used = false;
            unityLight.frameIndex = 0;

            var gameObject = new GameObject(_LightGameObjectName, _LightComponents);
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            gameObject.transform.parent = _rootNode;
            var component = gameObject.GetComponentNoAlloc<Light>();
            unityLight.component = component;


            return unityLight;
        }

        /// <summary>
        /// Destroys the GameObject but leaves the slot's component reference, which then compares
        /// equal to null.
        /// </summary>
        void DestroyLight(UnityLight light)
        {
            if (light.component != null)
            {
                Object.DestroyImmediate(light.component.gameObject);
            }
        }
    }
}
