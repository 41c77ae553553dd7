/*
 * Blends a wheel material from one pair of textures (main texture and bump map) to another as the
 * vehicle drives, reaching the target after a set distance. SetTarget picks the new pair and
 * resets or mirrors the distance. Update adds the distance driven this frame and turns it into a 0
 * to 1 progress. AssignTexture writes either a blend of both pairs or the nearest single pair to
 * the material. Pairs compare by their first texture only, and null entries fall back to the
 * defaults given to AssignTexture.
 */
using Drasario.Common;
using UnityEngine;
using Drasario.Vehicle;
using Drasario.Racing.Catalogs;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleWheelDirtinessTransition : IDeletable
    {
        private Pair<Texture2D, Texture2D> _currentTextures = null;
        private Pair<Texture2D, Texture2D> _targetTextures = null;
        private float _distanceTraveledInMeter = 0.0f;
        private float _transition = 0.0f;
        private IVehicleActorDataModule _actorDataModule = null;

        /// <summary>
        /// Distance in meters for a full transition; the constructor overwrites the 30 default.
        /// </summary>
        private float _transitionDistanceInMeter = 30.0f;

        /// <summary>
        /// Shader property IDs are computed once and reused for every material write.
        /// </summary>
        public static class Uniforms
        {
            public static int MainTex = Shader.PropertyToID("_MainTex");
            public static int MainTex2 = Shader.PropertyToID("_MainTex2");
            public static int BumpMap = Shader.PropertyToID("_BumpMap");
            public static int BumpMap2 = Shader.PropertyToID("_BumpMap2");
            public static int BlendCoefficient = Shader.PropertyToID("_BlendCoefficient");
            public static string BlendKeyword = "TEXTURE_BLEND";
        }

        public VehicleWheelDirtinessTransition(IVehicleActorDataModule actorDataModule, float transitionDistanceInMeter)
        {
            _actorDataModule = actorDataModule;
            _transitionDistanceInMeter = transitionDistanceInMeter;
        }

        public void Delete()
		{
            _actorDataModule = null;
            _currentTextures = null;
            _targetTextures = null;
        }

        /// <summary>
        /// Unlike Delete, this keeps the data module so the transition can run again.
        /// </summary>
        public void Clear()
        {
            _distanceTraveledInMeter = 0.0f;
            _currentTextures = null;
            _targetTextures = null;
        }

        /// <summary>
        /// Returning to the pair the blend started from mirrors the progress, so the blend has no
        /// jump. Example with 30 m: after 20 m from A toward B, SetTarget(A) sets 10 m.
        /// GetClosestTextures still sees the last progress of 0.67 and returns B, so the blend
        /// restarts from B toward A at 0.33.
        /// </summary>
        public void SetTarget(Pair<Texture2D, Texture2D> targetTextures)
        {
            if (!Equals(_targetTextures, targetTextures))
            {
                if (IsReverseTransition(targetTextures))
                {
                    _distanceTraveledInMeter = Mathf.Max(0.0f, _transitionDistanceInMeter - _distanceTraveledInMeter);
                }
                else
                {
                    _distanceTraveledInMeter = 0.0f;
                }

                _currentTextures = GetClosestTextures();
                _targetTextures = targetTextures;
            }
        }

        public void Update()
        {
            // Progress is the distance driven over the transition distance, clamped to 0..1; for
            // example 15 m over 30 m gives 0.5.
            _distanceTraveledInMeter += GetDistanceTraveledInLastFrameInMS();
            _transition = Mathf.Clamp01(_distanceTraveledInMeter / _transitionDistanceInMeter);
        }

        public void AssignTexture(Material material, Pair<Texture2D, Texture2D> defaultTextures)
        {
            // Blending applies only while progress is strictly between 0 and 1; otherwise the
            // nearest pair is set without the blend keyword.
            if (IsTransiting())
            {
                material.EnableKeyword(Uniforms.BlendKeyword);
                material.SetFloat(Uniforms.BlendCoefficient, _transition);
                material.SetTexture(Uniforms.MainTex, GetFirstTexture(_currentTextures, defaultTextures));
                material.SetTexture(Uniforms.BumpMap, GetSecondTexture(_currentTextures, defaultTextures));
                material.SetTexture(Uniforms.MainTex2, GetFirstTexture(_targetTextures, defaultTextures));
                material.SetTexture(Uniforms.BumpMap2, GetSecondTexture(_targetTextures, defaultTextures));
            }
            else
            {
                Pair<Texture2D, Texture2D> closestTextures = GetClosestTextures();
                Texture2D first = GetFirstTexture(closestTextures, defaultTextures);
                Texture2D second = GetSecondTexture(closestTextures, defaultTextures);
                // The material is written only if blending is still on or its main texture
                // differs, so repeated calls at rest change nothing.
                if (material.IsKeywordEnabled(Uniforms.BlendKeyword) || material.GetTexture(Uniforms.MainTex) != first)
                {
                    material.DisableKeyword(Uniforms.BlendKeyword);
                    material.SetTexture(Uniforms.MainTex, first);
                    material.SetTexture(Uniforms.BumpMap, second);
                }
            }
        }

        public Pair<Texture2D, Texture2D> GetClosestTextures()
        {
            // Below half way the current pair is nearest; from 0.5 on it is the target pair.
            return _transition < 0.5f ? _currentTextures : _targetTextures;
        }

        private bool IsReverseTransition(Pair<Texture2D, Texture2D> targetTextures)
        {
            return Equals(_currentTextures, targetTextures);
        }

        private bool Equals(Pair<Texture2D, Texture2D> texturesA, Pair<Texture2D, Texture2D> texturesB)
        {
            if(texturesA == null && texturesB == null)
            {
                return true;
            }
            else if(texturesA == null || texturesB == null)
            {
                return false;
            }

            return texturesA.First == texturesB.First;
        }

        private float GetDistanceTraveledInLastFrameInMS()
        {
            if (_actorDataModule != null)
            {
                float speedInMS = Mathf.Abs(_actorDataModule.Speed.ToMs());
                // Speed is taken as an absolute value, so reversing also advances the transition;
                // with no data module, as after Delete, no distance is added.
                return Time.deltaTime * speedInMS;
            }

            return 0.0f;
        }

        private bool IsTransiting()
        {
            return _transition > 0.0f && _transition < 1.0f;
        }

        private Texture2D GetFirstTexture(Pair<Texture2D, Texture2D> textures, Pair<Texture2D, Texture2D> defaultTextures)
        {
            if (textures != null && textures.First != null) return textures.First;
            return defaultTextures == null ? null : defaultTextures.First;
        }

        private Texture2D GetSecondTexture(Pair<Texture2D, Texture2D> textures, Pair<Texture2D, Texture2D> defaultTextures)
        {
            if (textures != null && textures.Second != null) return textures.Second;
            return defaultTextures == null ? null : defaultTextures.Second;
        }
    }
}
