/*
 * Clones Light components onto pivot placements. TryAdd accepts pivot models that carry a Light.
 * Deform creates a GameObject instance at the given position, rotation and scale, then adds a new
 * Light that copies a fixed set of settings from the model's light. Unlike the collider deformer,
 * it also runs in editor mode.
 */
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class LightPivotDeformer : PivotDeformer
    {
        // #Deformer

        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (model.Pivot && model.GetComponent<Light>() != null)
            {
                addModel = true;
                return true;
            }
            return false;
        }

        // #Deformer

        public override void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var instance = CreateGameObjectInstance(model, position, rotation, scale);

            var baseLight = model.GetComponent<Light>();
            var instanceLight = instance.GameObject.AddComponent<Light>();
            CopyLight(instanceLight, baseLight);
        }

        /// <summary>
        /// Properties not assigned here keep the defaults of the newly added Light.
        /// </summary>
        private void CopyLight(Light target, Light source)
        {
            target.bounceIntensity = source.bounceIntensity;
            target.color = source.color;
            target.cookie = source.cookie;
            target.cookieSize = source.cookieSize;
            target.cullingMask = source.cullingMask;
            target.flare = source.flare;
            target.intensity = source.intensity;
            target.range = source.range;
            target.renderMode = source.renderMode;
            target.shadowBias = source.shadowBias;
            target.shadowNormalBias = source.shadowNormalBias;
            target.shadows = source.shadows;
            target.shadowStrength = source.shadowStrength;
            target.spotAngle = source.spotAngle;
            target.type = source.type;
        }
    }
}
