/*
 * Keeps a managed snapshot of a vehicle's motion state: elapsed time, physics state, and clutch,
 * engine, flag and three shaft sub-states. The snapshot can be copied, serialized, blended and
 * exchanged with the native structs held by Dynamics. FillFromNativeDynamics reads four native
 * structs into the sub-objects. ApplyNativeToDynamics writes them back through ApplyToNative,
 * which copies each nested shaft struct out, edits it and stores it again. MotionInterpolator
 * builds a table of positions and rotations between two Motion samples by integrating velocity,
 * then bends the table so its last entry meets the next sample. Initialize must run before Lerp.
 */
using Drasario.Serialization;
using Unity.Entities;
using Drasario.DOTS;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class MotionDebug : ISerializable, IMotion
    {
        /// <summary>
        /// Stays Deactivated until Set, FillFromNative, Lerp or deserialization writes it.
        /// </summary>
        private DynamicsPhysicsState _dynamicsState = DynamicsPhysicsState.Deactivated;
        
        private float               _elapsedTime;
        private ClutchMotion        _clutchMotion;
        private EngineMotion        _engineMotion;
        private FlagsMotion         _flagsMotion;
        private ShaftMotion         _shaftMotionEngine;
        private ShaftMotion         _shaftMotionClutch;
        private ShaftMotion         _shaftMotionGearBox;

        public float ElapsedTime => _elapsedTime;

        internal DynamicsPhysicsState DynamicsState => _dynamicsState;
        public ClutchMotion        ClutchMotion         => _clutchMotion;
        public EngineMotion        EngineMotion         => _engineMotion;
        public FlagsMotion         FlagsMotion          => _flagsMotion;
        public ShaftMotion         ShaftMotionEngine    => _shaftMotionEngine;
        public ShaftMotion         ShaftMotionClutch    => _shaftMotionClutch;
        public ShaftMotion         ShaftMotionGearBox   => _shaftMotionGearBox;

        /// <summary>
        /// Every sub-object is allocated once here. Set, FillFromNative and Lerp then write into
        /// these same instances instead of replacing them.
        /// </summary>
        public MotionDebug()
        {
            _elapsedTime = 0;
            _clutchMotion = new ClutchMotion();
            _engineMotion = new EngineMotion();
            _flagsMotion = new FlagsMotion();
            _shaftMotionEngine = new ShaftMotion();
            _shaftMotionClutch = new ShaftMotion();
            _shaftMotionGearBox = new ShaftMotion();
        }

        /// <summary>
        /// Deep copy: scalars are assigned, and each sub-object copies the source's values into its
        /// own instance, so the two snapshots share no mutable objects.
        /// </summary>
        internal void Set(MotionDebug motionDebug)
        {
            _elapsedTime = motionDebug._elapsedTime;
            _dynamicsState = motionDebug._dynamicsState;
            _clutchMotion.Set(motionDebug.ClutchMotion);
            _engineMotion.Set(motionDebug.EngineMotion);
            _flagsMotion.Set(motionDebug.FlagsMotion);
            _shaftMotionEngine.Set(motionDebug.ShaftMotionEngine);
            _shaftMotionClutch.Set(motionDebug.ShaftMotionClutch);
            _shaftMotionGearBox.Set(motionDebug.ShaftMotionGearBox);
        }

        public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _elapsedTime, "ElapsedTime");
            // The enum goes through an int local because the serializer works on an int by ref.
            // Casting back afterwards keeps the field in step when the serializer writes into the
            // local.
            int dynamicsState = (int)_dynamicsState;
            serializer.Serialize(ref dynamicsState, "DynamicsState");
            _dynamicsState = (DynamicsPhysicsState)dynamicsState;
            serializer.SerializeObject(ref _clutchMotion, "ClutchMotion", parentDataVersion);
            serializer.SerializeObject(ref _engineMotion, "EngineMotion", parentDataVersion);
            serializer.SerializeObject(ref _flagsMotion, "FlagsMotion", parentDataVersion);
            serializer.SerializeObject(ref _shaftMotionEngine, "ShaftMotionEngine", parentDataVersion);
            serializer.SerializeObject(ref _shaftMotionClutch, "ShaftMotionClutch", parentDataVersion);
            serializer.SerializeObject(ref _shaftMotionGearBox, "ShaftMotionGearBox", parentDataVersion);
        }

        public virtual void ApplyNativeToComponentData(Entity entityECS)
        {
            
        }
        /// <summary>
        /// The native structs are copied into locals and filled by ref, then the locals are
        /// written back onto dynamics.
        /// </summary>
        public virtual void ApplyNativeToDynamics(Dynamics dynamics)
        {
            var nativeDynamics = dynamics.NativeDynamics;
            var nativeClutch = dynamics.NativeClutch;
            var nativeEngine = dynamics.NativeEngine;
            var nativeGearbox = dynamics.NativeGearBox;
            ApplyToNative(ref nativeDynamics, ref nativeClutch, ref nativeEngine, ref nativeGearbox);
            dynamics.NativeDynamics = nativeDynamics;
            dynamics.NativeClutch = nativeClutch;
            dynamics.NativeEngine = nativeEngine;
            dynamics.NativeGearBox = nativeGearbox;
        }

        public virtual void FillFromNativeComponentData(Entity entityECS)
        {
            
        }

        public virtual void FillFromNativeDynamics(Dynamics dynamics)
        {
            // The native structs are read as copies and passed by in, so this direction never
            // writes anything back to dynamics.
            var nativeDynamics = dynamics.NativeDynamics;
            var nativeClutch = dynamics.NativeClutch;
            var nativeEngine = dynamics.NativeEngine;
            var nativeGearbox = dynamics.NativeGearBox;
            FillFromNative(nativeDynamics, nativeClutch, nativeEngine, nativeGearbox);
        }

        /// <summary>
        /// Callers must write the four structs back themselves after this returns, since only the
        /// ref locals are changed.
        /// </summary>
        protected void ApplyToNative(ref NativeVehicleDynamics nativeDynamics, ref NativeClutch nativeClutch, 
                                    ref NativeEngine nativeEngine, ref NativeGearBox nativeGearBox)
        {
            nativeDynamics.ElapsedTime = _elapsedTime;
            nativeDynamics.PhysicsState = _dynamicsState;
            
            _clutchMotion.ApplyNative(ref nativeClutch);
            _engineMotion.ApplyNative(ref nativeEngine);
            // Flags live on the same dynamics struct as elapsed time and physics state, so all
            // three writes land in nativeDynamics.
            _flagsMotion.ApplyNative(ref nativeDynamics);

            // The shaft is nested inside the engine struct. It is copied to a local, changed by
            // ref and assigned back, otherwise the edit would stay on the copy.
            var nativeShaftOutputEngine = nativeEngine.NativeShaftOutput;
            _shaftMotionEngine.ApplyNative(ref nativeShaftOutputEngine);
            nativeEngine.NativeShaftOutput = nativeShaftOutputEngine;
            
            var nativeShaftOutputEngineClutch = nativeClutch.NativeShaftOutput;
            _shaftMotionClutch.ApplyNative(ref nativeShaftOutputEngineClutch);
            nativeClutch.NativeShaftOutput = nativeShaftOutputEngineClutch;
            
            var nativeShaftOutputGearBox = nativeGearBox.NativeShaftOutput;
            _shaftMotionGearBox.ApplyNative(ref nativeShaftOutputGearBox);
            nativeGearBox.NativeShaftOutput = nativeShaftOutputGearBox;
        }

        /// <summary>
        /// Mirror of ApplyToNative. Because nothing is written back, the nested shaft structs are
        /// passed straight through without the copy-and-assign step.
        /// </summary>
        protected void FillFromNative(in NativeVehicleDynamics nativeDynamics, in NativeClutch nativeClutch, in NativeEngine nativeEngine, in NativeGearBox nativeGearBox)
        {
            _elapsedTime = nativeDynamics.ElapsedTime;
            _dynamicsState = nativeDynamics.PhysicsState;
            
            _clutchMotion.FillFromNative(nativeClutch);
            _engineMotion.FillFromNative(nativeEngine);
            _flagsMotion.FillFromNative(nativeDynamics);

            _shaftMotionEngine.FillFromNative(nativeEngine.NativeShaftOutput);
            _shaftMotionClutch.FillFromNative(nativeClutch.NativeShaftOutput);
            _shaftMotionGearBox.FillFromNative(nativeGearBox.NativeShaftOutput);
        }
        
        /// <summary>
        /// Continuous values blend linearly by ratio, and the sub-objects do their own blending.
        /// </summary>
        public virtual void Lerp(MotionDebug previousMotion, MotionDebug nextMotion, float ratio)
        {
            _elapsedTime = Mathf.Lerp(previousMotion._elapsedTime, nextMotion._elapsedTime, ratio);
            // A discrete state cannot be blended, so it switches at the midpoint. For example,
            // ratio 0.49 keeps the previous state, while 0.5 already takes the next.
            _dynamicsState = ratio < 0.5f ? previousMotion._dynamicsState : nextMotion._dynamicsState;
            _clutchMotion.Lerp(previousMotion.ClutchMotion, nextMotion.ClutchMotion, ratio);
            _flagsMotion.Lerp(previousMotion.FlagsMotion, nextMotion.FlagsMotion, ratio);
            _engineMotion.Lerp(previousMotion.EngineMotion, nextMotion.EngineMotion, ratio);
            _shaftMotionEngine.Lerp(previousMotion._shaftMotionEngine, nextMotion._shaftMotionEngine, ratio);
            _shaftMotionClutch.Lerp(previousMotion._shaftMotionClutch, nextMotion._shaftMotionClutch, ratio);
            _shaftMotionGearBox.Lerp(previousMotion._shaftMotionGearBox, nextMotion._shaftMotionGearBox, ratio);
        }
    }
    
    /// <summary>
    /// Holds precomputed positions and rotations for the intermediate steps between two Motion
    /// samples. Entry i is the pose after i+1 steps, so the last used entry equals the next sample.
    /// </summary>
    public class MotionInterpolator
    {
        private int _maxStepCount;
        
        private int _stepCount;
        private float _invStepCount;
        private float _timeStep;

        private Vector3[] _positions;
        private Quaternion[] _rotations;
        
        private Motion _previousMotion;
        private Motion _nextMotion;
        
        /// <summary>
        /// Both arrays are sized once to maxStepCount. Any stepCount passed later to Initialize
        /// must lie between 1 and that size.
        /// </summary>
        internal MotionInterpolator(int maxStepCount, float timeStep)
        {
            _maxStepCount = maxStepCount;
            _timeStep = timeStep;
            _positions = new Vector3[_maxStepCount];
            _rotations = new Quaternion[_maxStepCount];
        }

        private void InitializePositions()
        {
            Vector3 velocity = _previousMotion.Velocity;
            // Velocity changes linearly from the previous to the next sample over the steps. Each
            // step moves first with the current velocity, then adds one increment.
            Vector3 velocityStep = (_nextMotion.Velocity - velocity)/(float)_stepCount;
            Vector3 spcCoord = _previousMotion.Position;
              
            for (int i=0; i<_stepCount; i++)
            {
                spcCoord += velocity * _timeStep;
                velocity += velocityStep;
                _positions[i] = spcCoord;
            }
            
            // Plain integration rarely lands exactly on the next position, so the remaining gap is
            // split evenly over the steps. For example, with 4 steps and a gap of (0.4,0,0), each
            // step gets 0.1. Entry i shifts by (i+1)*0.1, and entry 3 moves by the full 0.4 onto
            // the target.
            Vector3 dstPosition = (_nextMotion.Position - _positions[_stepCount-1])*_invStepCount;
            for (int i=0; i<_stepCount; i++)
            {
                _positions[i] += (i+1)*dstPosition;
            }
        }
        
        private void InitializeRotations()
        {
            Vector3 angVelocity = _previousMotion.AngularVelocity;
            Vector3 angVelocityStep = (_nextMotion.AngularVelocity - angVelocity)/(float)_stepCount;
            Quaternion wsRotation = _previousMotion.Rotation;
            for (int i=0; i<_stepCount; i++)
            {
                float angVelocityMagnitude = angVelocity.magnitude;
                // Near-zero angular velocity is skipped, so the rotation is kept and the division
                // below never uses a tiny magnitude.
                if (angVelocityMagnitude > Common.Constants.Epsilon)
                {
                    float angleRad = angVelocityMagnitude * _timeStep;
                    Vector3 stepAxis = angVelocity / angVelocityMagnitude;
                    // The step rotation has angle |w|*timeStep about w's direction. AngleAxis
                    // takes degrees, hence the conversion. It is premultiplied, so it acts in
                    // world space.
                    wsRotation = Quaternion.AngleAxis(angleRad * Common.Constants.RadToDeg, stepAxis)*wsRotation;
                }
                angVelocity += angVelocityStep;
                _rotations[i] = wsRotation;
            }
            
            // This correction satisfies last*dst == next rotation. It is applied below in
            // fractions by right-multiplying, so entry i receives (i+1)/stepCount of the angle and
            // the last entry ends exactly on the next rotation.
            Quaternion dstRotation = Quaternion.Inverse(_rotations[_stepCount-1])*_nextMotion.Rotation;
            // ToAngleAxis returns degrees, which AngleAxis below takes unchanged.
            dstRotation.ToAngleAxis(out var angle, out var axis);
            var angleStep = angle * _invStepCount;
            for (int i=0; i<_stepCount; i++)
            {
                _rotations[i] *= Quaternion.AngleAxis((i+1)*angleStep, axis);
            }
        }

        /// <summary>
        /// Sets the step count and both samples, then rebuilds the position and rotation tables. It
        /// must run before Lerp, which reads those tables.
        /// </summary>
        internal void Initialize(int stepCount, Motion previousMotion, Motion nextMotion)
        {
            _stepCount = stepCount;
            // A stepCount of zero makes this division infinite and leaves _stepCount-1 at -1 for
            // the table indexing.
            _invStepCount = 1f/stepCount;
            _previousMotion = previousMotion;
            _nextMotion = nextMotion;
            
            InitializePositions();
            InitializeRotations();
        }
        
        /// <summary>
        /// Every field is first blended from the two samples. Position and rotation are then
        /// overwritten from the precomputed tables.
        /// </summary>
        internal void Lerp(float coefficient, ref Motion motion)
        {
            motion.Lerp(_previousMotion, _nextMotion, coefficient);
            // Maps coefficient 0..1 onto table indices 0..stepCount-1. For example, with 5 steps
            // and coefficient 0.6, weightedIndex is 2.4: index 2, rest 0.4, a blend of entries 2
            // and 3. Coefficient 0 gives entry 0, which is one step past the previous sample.
            float weightedIndex = coefficient * (_stepCount-1);
            int index = Mathf.FloorToInt(weightedIndex);
            float restIndex = weightedIndex - index;
            // When the fraction is effectively zero, the entry is used as is. This also covers
            // coefficient 1: index is then stepCount-1, and reading index+1 would go past the
            // filled entries.
            if (restIndex > Common.Constants.Epsilon)
            {
                motion.Position = Vector3.Lerp(_positions[index], _positions[index + 1], restIndex);
                motion.Rotation = Quaternion.Slerp(_rotations[index], _rotations[index + 1], restIndex);
            }
            else
            {
                motion.Position = _positions[index];
                motion.Rotation = _rotations[index];
            }
          }
    }
}
