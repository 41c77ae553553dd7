/*
 * Holds one recorded frame of racing camera state: field of view, raw and corrected local pose,
 * the target transform's local pose, the look-at point, and the step's time and delta time. The
 * properties are plain accessors over the fields. Initialize resets them and marks the step as set
 * up, and Serialize passes each field by ref to the serializer under its field name.
 * GetCurrentVersion reports version 1 for the recorded data.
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
    /// CameraStep used in the record system by a RecordHandler.
    /// It needs to be a struct because RecordHandler need step to be created implicitly (array allocation).
    /// </summary>
    public struct CameraStep : IStep
    #region ISerializable IVersionable IDeletable
    , ISerializable
    , IVersionable
    , IDeletable
    #endregion
    {
        #region Properties (values)

        // ------------------------------
        // IStep
        public float DeltaTime
        {
            get { return _deltaTime; }
            set { _deltaTime = value; }
        }
        
        public float Time
        {
            get { return _time; }
            set { _time = value; }
        }

        // ------------------------------
        public float FieldOfView
        {
            get { return _fieldOfView; }
            set { _fieldOfView = value; }
        }

        public Vector3 LocalPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }
        
        public Quaternion LocalRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        public Vector3 LocalPositionCorrection
        {
            get { return _localPositionCorrection; }
            set { _localPositionCorrection = value; }
        }
        
        public Quaternion LocalRotationCorrection
        {
            get { return _localRotationCorrection; }
            set { _localRotationCorrection = value; }
        }

        public Vector3 TargetTransformPosition
        {
            get { return _targetTransformPosition; }
            set { _targetTransformPosition = value; }
        }
        
        public Quaternion TargetTransformRotation
        {
            get { return _targetTransformRotation; }
            set { _targetTransformRotation = value; }
        }

        public Vector3 LookAt
        {
            get { return _lookAt; }
            set { _lookAt = value; }
        }
#endregion
        
        #region Methods

        /// <inheritdoc cref="IDeletable"/>
        public void Delete()
        {}
        
        #region IStep

        public void Initialize()
        {
            // A struct made by array allocation has all fields zero, including an all-zero
            // quaternion, which is not a valid rotation. That is why the rotations are reset to
            // identity here rather than left at default.
            _fieldOfView = 0.0f;
            _localPosition = Vector3.zero;
            _localPositionCorrection = Vector3.zero;
            _localRotation = Quaternion.identity;
            _localRotationCorrection = Quaternion.identity;
            _targetTransformPosition = Vector3.zero;
            _targetTransformRotation = Quaternion.identity;
            _lookAt = Vector3.zero;
            _deltaTime = 0.0f;
            _time = 0.0f;
            // A default instance reads false from IsInitialized until this runs, which lets
            // callers tell a freshly allocated step from one that has been set up.
            _initialized = true;
        }
        
        public bool IsInitialized() { return _initialized; }

        #endregion
        
        #region IVersionable

        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        #endregion

        #region ISerializable

        /// <summary>
        /// Each field goes through the serializer by ref under its own name, in this fixed order,
        /// with the two time values last. The initialized flag is not passed, so it is not part of
        /// the serialized data.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _fieldOfView, nameof(_fieldOfView));
            serializer.Serialize(ref _localPosition, nameof(_localPosition));
            serializer.Serialize(ref _localPositionCorrection, nameof(_localPositionCorrection));
            serializer.Serialize(ref _localRotation, nameof(_localRotation));
            serializer.Serialize(ref _localRotationCorrection, nameof(_localRotationCorrection));
            serializer.Serialize(ref _targetTransformPosition, nameof(_targetTransformPosition));
            serializer.Serialize(ref _targetTransformRotation, nameof(_targetTransformRotation));
            serializer.Serialize(ref _lookAt, nameof(_lookAt));
            serializer.Serialize(ref _deltaTime, nameof(_deltaTime));
            serializer.Serialize(ref _time, nameof(_time));
        }

        #endregion
        
        #endregion

        #region Fields

        // ------------------------------
        float _fieldOfView;
        /// <summary>
        /// Local position and rotation each come as a raw value and a correction, stored separately
        /// rather than combined.
        /// </summary>
        Vector3 _localPosition;
        Quaternion _localRotation;
        Vector3 _localPositionCorrection;
        Quaternion _localRotationCorrection;
        Vector3 _targetTransformPosition;
        Quaternion _targetTransformRotation;
        Vector3 _lookAt;
        float _deltaTime;
        float _time;
        /// <summary>
        /// Set only by Initialize and never passed to the serializer.
        /// </summary>
        bool _initialized;
        
        #endregion

        /// <summary>
        /// Version reported for this step's data through GetCurrentVersion. Serialize itself does
        /// not branch on any version.
        /// </summary>
        private static readonly byte CURRENT_VERSION = 1;
    }
}
