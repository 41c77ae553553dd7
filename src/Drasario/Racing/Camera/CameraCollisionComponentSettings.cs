/*
 * Serializable settings for the camera collision component. It holds the minimum ray-start
 * distance as a Distance, plus the legacy float field and a version number used to migrate older
 * data.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Racing.Camera
{
    [UseVisualElements]
    public sealed class CameraCollisionComponentSettings: IRacingCameraComponentSettings, ISerializationCallbackReceiver
    {
        #region serialized members
        [SerializeField, HideInInspector] private float _collisionMinimumDistance = 1f;
        /// <summary>
        /// Legacy meters value, still readable after migration.
        /// </summary>
        public float CollisionMinimumDistance => _collisionMinimumDistance;

        [SerializeField, HideInInspector] private int _serializationVersion = 1;
        public int SerializationVersion => _serializationVersion;
        
        [SerializeField]
        private Distance _minimumDistance = Distance.FromMeters(1f);
        public Distance MinimumDistance => _minimumDistance;
        #endregion

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera)
        {
            return null;
        }

        #region Serialization

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Data saved as version 1 has its float distance copied into _minimumDistance. Saving
            // writes version 2, so the conversion runs only once.
            if (_serializationVersion == 1)
            {
                _minimumDistance = Distance.FromMeters(_collisionMinimumDistance);
            }
        }
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            _serializationVersion = 2;
        }
        #endregion
    }
}
