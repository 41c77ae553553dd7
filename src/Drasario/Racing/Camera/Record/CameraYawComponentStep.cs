/*
 * Holds one recorded frame of the camera yaw component: camera angle, angle ratio and offset, plus
 * the step's time and delta time. Initialize zeroes every value and marks the step as set up, and
 * Serialize passes each field by ref under its field name. Version 1 is reported through
 * GetCurrentVersion.
 */
#region Using Statements
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Serialization;
using UnityEngine;
#endregion

namespace Drasario.Racing.Camera.Record
{
    /// <summary>
    /// CameraYawComponentStep used in the record system by a RecordHandler.
    /// It needs to be a struct because RecordHandler need step to be created implicitly (array allocation).
    /// </summary>
    public struct CameraYawComponentStep : IStep
    #region ISerializable IVersionable IDeletable
    , ISerializable
    , IVersionable
    , IDeletable
    #endregion
    {
        #region Properties (values)

        // ------------------------------
        public float CamAngle
        {
            get { return _camAngle; }
            set { _camAngle = value; }
        }

        public float AngleRatio
        {
            get { return _angleRatio; }
            set { _angleRatio = value; }
        }

        public float Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        // IStep
        public float Time
        {
            get { return _time; }
            set { _time = value ;}
        }
        
        public float DeltaTime
        {
            get { return _deltaTime; }
            set { _deltaTime = value; }
        }
        #endregion

        #region Methods

        /// <inheritdoc cref="IDeletable"/>
        public void Delete()
        {}
        
        /// <inheritdoc cref="IVersionable"/>
        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
        
        #region IStep

        public void Initialize()
        {
            // All values reset to 0, and unlike a default struct, the step then reports true from
            // IsInitialized.
            _camAngle = 0.0f;
            _angleRatio = 0.0f;
            _offset = 0.0f;
            _deltaTime = 0.0f;
            _time = 0.0f;
            _initialized = true;
        }
        
        public bool IsInitialized() { return _initialized; }

        #endregion

        #region ISerializable

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The angle ratio is serialized before the camera angle, the reverse of declaration
            // order, and the two time values come last. The initialized flag is not serialized.
            serializer.Serialize(ref _angleRatio, nameof(_angleRatio));
            serializer.Serialize(ref _camAngle, nameof(_camAngle));
            serializer.Serialize(ref _offset, nameof(_offset));
            serializer.Serialize(ref _deltaTime, nameof(_deltaTime));
            serializer.Serialize(ref _time, nameof(_time));
        }

        #endregion

        #endregion

        #region Fields

        // ------------------------------
        float _camAngle;
        float _angleRatio;
        float _offset;
        float _deltaTime;
        float _time;
        /// <summary>
        /// Stays false for steps created by array allocation until Initialize runs.
        /// </summary>
        bool _initialized;
        #endregion

        /// <summary>
        /// Version reported for this step's data. Serialize does not branch on it.
        /// </summary>
        private static readonly byte CURRENT_VERSION = 1;
    }
}
