/*
 * Holds the motion measures for one speed sample: a loaded-engine measure, six maximum-braking
 * measures, one per steering level named in the fields, and an unloaded-engine deceleration. The
 * values can be computed from pairs of NativeCarDynamicsSnapshot captures, copied from a legacy
 * LinearMotionData, or set directly. At run time GetMaxBrakingMeasure gets a braking measure for
 * any steering input by blending neighbouring samples. The static Lerp blends two whole sets,
 * which NativeMotionDataComputer uses between speed samples and between tables. ConvertIntoLegacy
 * turns the data back into LinearMotionData.
 */
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Readonly struct: every field is set once in a constructor, so blending or converting builds
    /// a new value and never changes this one.
    /// </summary>
    public readonly struct NativeLinearMotionData
    {
        /// <summary>
        /// Duration, acceleration, speeds and distance measured between the initial and
        /// loaded-engine snapshots in the snapshot constructor.
        /// </summary>
        public readonly NativeLoadedEngineMeasure loadedEngineMeasure;

        /// <summary>
        /// Ordered by steering amount; GetMaxBrakingMeasure treats them as evenly spaced 0.2 apart
        /// from 0 to 1, whatever steering position each one recorded.
        /// </summary>
        public readonly NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_00;
        public readonly NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_20;
        public readonly NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_40;
        public readonly NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_60;
        public readonly NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_80;
        public readonly NativeMaxBrakingMeasure maxBrakingMeasureWithSteering1_00;

        /// <summary>
        /// Speed change per second from the end of the loaded-engine run to the unloaded snapshot;
        /// negative when the car slows down.
        /// </summary>
        public readonly float unloadedEngineDeceleration;

        /// <summary>
        /// Sets every field as given. Lerp builds its result through this constructor, and
        /// ConvertIntoLegacy passes the same values in the same order to LinearMotionData.
        /// </summary>
        public NativeLinearMotionData(
            NativeLoadedEngineMeasure loadedEngineMeasure,

            NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_00,
            NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_20,
            NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_40,
            NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_60,
            NativeMaxBrakingMeasure maxBrakingMeasureWithSteering0_80,
            NativeMaxBrakingMeasure maxBrakingMeasureWithSteering1_00,

            float unloadedEngineDeceleration
            )
        {
            this.loadedEngineMeasure = loadedEngineMeasure;

            this.maxBrakingMeasureWithSteering0_00 = maxBrakingMeasureWithSteering0_00;
            this.maxBrakingMeasureWithSteering0_20 = maxBrakingMeasureWithSteering0_20;
            this.maxBrakingMeasureWithSteering0_40 = maxBrakingMeasureWithSteering0_40;
            this.maxBrakingMeasureWithSteering0_60 = maxBrakingMeasureWithSteering0_60;
            this.maxBrakingMeasureWithSteering0_80 = maxBrakingMeasureWithSteering0_80;
            this.maxBrakingMeasureWithSteering1_00 = maxBrakingMeasureWithSteering1_00;

            this.unloadedEngineDeceleration = unloadedEngineDeceleration;
        }

        /// <summary>
        /// Copies a legacy LinearMotionData, wrapping each of its measures in the matching native
        /// measure type; ConvertIntoLegacy goes the other way.
        /// </summary>
        public NativeLinearMotionData(LinearMotionData linearMotionData)
        {
            unloadedEngineDeceleration = linearMotionData.UnloadedEngineDeceleration;
            loadedEngineMeasure = new NativeLoadedEngineMeasure(linearMotionData.LoadedEngineMeasure);
            maxBrakingMeasureWithSteering0_00 = new(linearMotionData.MaxBrakingMeasureWithSteering0_00);
            maxBrakingMeasureWithSteering0_20 = new(linearMotionData.MaxBrakingMeasureWithSteering0_20);
            maxBrakingMeasureWithSteering0_40 = new(linearMotionData.MaxBrakingMeasureWithSteering0_40);
            maxBrakingMeasureWithSteering0_60 = new(linearMotionData.MaxBrakingMeasureWithSteering0_60);
            maxBrakingMeasureWithSteering0_80 = new(linearMotionData.MaxBrakingMeasureWithSteering0_80);
            maxBrakingMeasureWithSteering1_00 = new(linearMotionData.MaxBrakingMeasureWithSteering1_00);
        }

        /// <summary>
        /// Derives every measure from simulated snapshots. Each pair gives acceleration as the
        /// change of local velocity over the time between them, distance as the change of the
        /// travelled-distance counter, and start and end speeds as velocity magnitudes. The
        /// parameters use in so the large snapshot structs are read by reference instead of copied.
        /// </summary>
        public NativeLinearMotionData(in NativeCarDynamicsSnapshot initialSnapshot,
            in NativeCarDynamicsSnapshot loadedEngineSnapshot,

            in NativeCarDynamicsSnapshot maxBrakingSnapshotWithSteering0_00,
            in NativeCarDynamicsSnapshot brakingSnapshotWithSteering0_00,
            in NativeCarDynamicsSnapshot maxBrakingSnapshotWithSteering0_20,
            in NativeCarDynamicsSnapshot brakingSnapshotWithSteering0_20,
            in NativeCarDynamicsSnapshot maxBrakingSnapshotWithSteering0_40,
            in NativeCarDynamicsSnapshot brakingSnapshotWithSteering0_40,
            in NativeCarDynamicsSnapshot maxBrakingSnapshotWithSteering0_60,
            in NativeCarDynamicsSnapshot brakingSnapshotWithSteering0_60,
            in NativeCarDynamicsSnapshot maxBrakingSnapshotWithSteering0_80,
            in NativeCarDynamicsSnapshot brakingSnapshotWithSteering0_80,
            in NativeCarDynamicsSnapshot maxBrakingSnapshotWithSteering1_00,
            in NativeCarDynamicsSnapshot brakingSnapshotWithSteering1_00,

            in NativeCarDynamicsSnapshot unloadedEngineSnapshot,

            float timeStep
            )
        {
            //
            // PrincipleMeasure with clutch pressed
            //

            float3 localVelocity0 = initialSnapshot.NativeDynamics.GetLocalVector(initialSnapshot.NativeDynamics.Velocity);
            // This duration divides the velocity change directly, so the loaded snapshot must have
            // a later ElapsedTime than the initial one.
            float elapsedTime = loadedEngineSnapshot.NativeDynamics.ElapsedTime - initialSnapshot.NativeDynamics.ElapsedTime;
            // Each velocity goes through its own snapshot's GetLocalVector before subtracting.
            // Example: local forward speed 0 then 12 over 3 s gives 4 along that axis.
            float3 localAcceleration = (loadedEngineSnapshot.NativeDynamics.GetLocalVector(loadedEngineSnapshot.NativeDynamics.Velocity) - localVelocity0) / elapsedTime;
            float distance = loadedEngineSnapshot.NativeDynamicsInfos.Distance - initialSnapshot.NativeDynamicsInfos.Distance;
            // math.length of the whole velocity vector, so this is the speed including any
            // sideways part; it is also the starting speed of the unloaded-engine step below.
            float longitudinalVelocity = math.length(loadedEngineSnapshot.NativeDynamics.Velocity);
            // Argument order: duration, local acceleration, start speed, end speed, distance.
            loadedEngineMeasure = new NativeLoadedEngineMeasure(
                elapsedTime,
                localAcceleration,
                math.length(initialSnapshot.NativeDynamics.Velocity),
                longitudinalVelocity,
                distance);

            // The divisor is the unloaded snapshot's own ElapsedTime, not a difference between two
            // snapshots. Example: speed 20 at the loaded end, 18 in the unloaded snapshot,
            // ElapsedTime 0.5 gives (18 - 20) / 0.5 = -4.
            unloadedEngineDeceleration = (math.length(unloadedEngineSnapshot.NativeDynamics.Velocity) - longitudinalVelocity) / unloadedEngineSnapshot.NativeDynamics.ElapsedTime;

            //
            // SecondaryMeasure
            //

            // steering 0,00

            float timeBetweenMeasures = math.max(maxBrakingSnapshotWithSteering0_00.NativeDynamics.ElapsedTime - brakingSnapshotWithSteering0_00.NativeDynamics.ElapsedTime, timeStep);
            // The braking snapshot is the start and the max-braking snapshot the end of each
            // measure. timeBetweenMeasures is held at no less than timeStep, so a zero or negative
            // gap divides by timeStep: with timeStep 0.02 and both snapshots at the same time, a
            // velocity change of -0.3 gives -15.
            localAcceleration = (maxBrakingSnapshotWithSteering0_00.NativeDynamics.GetLocalVector(maxBrakingSnapshotWithSteering0_00.NativeDynamics.Velocity) - brakingSnapshotWithSteering0_00.NativeDynamics.GetLocalVector(brakingSnapshotWithSteering0_00.NativeDynamics.Velocity)) / timeBetweenMeasures;
            distance = maxBrakingSnapshotWithSteering0_00.NativeDynamicsInfos.Distance - brakingSnapshotWithSteering0_00.NativeDynamicsInfos.Distance;
            // The steering value stored is read from the max-braking snapshot, not taken from the
            // level in the field name; the other arguments are duration, local acceleration, start
            // speed, end speed and distance.
            maxBrakingMeasureWithSteering0_00 = new NativeMaxBrakingMeasure(
                maxBrakingSnapshotWithSteering0_00.NativeDynamics.SteeringControl.Position,
                timeBetweenMeasures,
                localAcceleration,
                math.length(brakingSnapshotWithSteering0_00.NativeDynamics.Velocity),
                math.length(maxBrakingSnapshotWithSteering0_00.NativeDynamics.Velocity),
                distance);

            // steering 0,20

            timeBetweenMeasures = math.max(maxBrakingSnapshotWithSteering0_20.NativeDynamics.ElapsedTime - brakingSnapshotWithSteering0_20.NativeDynamics.ElapsedTime, timeStep);
            // This and the four blocks after it repeat the 0.00 steps unchanged, each with its own
            // pair of snapshots, so an edit to one usually belongs in all six.
            localAcceleration = (maxBrakingSnapshotWithSteering0_20.NativeDynamics.GetLocalVector(maxBrakingSnapshotWithSteering0_20.NativeDynamics.Velocity) - brakingSnapshotWithSteering0_20.NativeDynamics.GetLocalVector(brakingSnapshotWithSteering0_20.NativeDynamics.Velocity)) / timeBetweenMeasures;
            distance = maxBrakingSnapshotWithSteering0_20.NativeDynamicsInfos.Distance - brakingSnapshotWithSteering0_20.NativeDynamicsInfos.Distance;
            maxBrakingMeasureWithSteering0_20 = new NativeMaxBrakingMeasure(
                maxBrakingSnapshotWithSteering0_20.NativeDynamics.SteeringControl.Position,
                timeBetweenMeasures,
                localAcceleration,
                math.length(brakingSnapshotWithSteering0_20.NativeDynamics.Velocity),
                math.length(maxBrakingSnapshotWithSteering0_20.NativeDynamics.Velocity),
                distance);

            // steering 0,40

            timeBetweenMeasures = math.max(maxBrakingSnapshotWithSteering0_40.NativeDynamics.ElapsedTime - brakingSnapshotWithSteering0_40.NativeDynamics.ElapsedTime, timeStep);
            localAcceleration = (maxBrakingSnapshotWithSteering0_40.NativeDynamics.GetLocalVector(maxBrakingSnapshotWithSteering0_40.NativeDynamics.Velocity) - brakingSnapshotWithSteering0_40.NativeDynamics.GetLocalVector(brakingSnapshotWithSteering0_40.NativeDynamics.Velocity)) / timeBetweenMeasures;
            distance = maxBrakingSnapshotWithSteering0_40.NativeDynamicsInfos.Distance - brakingSnapshotWithSteering0_40.NativeDynamicsInfos.Distance;
            maxBrakingMeasureWithSteering0_40 = new NativeMaxBrakingMeasure(
            maxBrakingSnapshotWithSteering0_40.NativeDynamics.SteeringControl.Position,
                timeBetweenMeasures,
                localAcceleration,
                math.length(brakingSnapshotWithSteering0_40.NativeDynamics.Velocity),
                math.length(maxBrakingSnapshotWithSteering0_40.NativeDynamics.Velocity),
                distance);

            // steering 0,60

            timeBetweenMeasures = math.max(maxBrakingSnapshotWithSteering0_60.NativeDynamics.ElapsedTime - brakingSnapshotWithSteering0_60.NativeDynamics.ElapsedTime, timeStep);
            localAcceleration = (maxBrakingSnapshotWithSteering0_60.NativeDynamics.GetLocalVector(maxBrakingSnapshotWithSteering0_60.NativeDynamics.Velocity) - brakingSnapshotWithSteering0_60.NativeDynamics.GetLocalVector(brakingSnapshotWithSteering0_60.NativeDynamics.Velocity)) / timeBetweenMeasures;
            distance = maxBrakingSnapshotWithSteering0_60.NativeDynamicsInfos.Distance - brakingSnapshotWithSteering0_60.NativeDynamicsInfos.Distance;
            maxBrakingMeasureWithSteering0_60 = new NativeMaxBrakingMeasure(
                maxBrakingSnapshotWithSteering0_60.NativeDynamics.SteeringControl.Position,
                timeBetweenMeasures,
                localAcceleration,
                math.length(brakingSnapshotWithSteering0_60.NativeDynamics.Velocity),
                math.length(maxBrakingSnapshotWithSteering0_60.NativeDynamics.Velocity),
                distance);

            // steering 0,80

            timeBetweenMeasures = math.max(maxBrakingSnapshotWithSteering0_80.NativeDynamics.ElapsedTime - brakingSnapshotWithSteering0_80.NativeDynamics.ElapsedTime, timeStep);
            localAcceleration = (maxBrakingSnapshotWithSteering0_80.NativeDynamics.GetLocalVector(maxBrakingSnapshotWithSteering0_80.NativeDynamics.Velocity) - brakingSnapshotWithSteering0_80.NativeDynamics.GetLocalVector(brakingSnapshotWithSteering0_80.NativeDynamics.Velocity)) / timeBetweenMeasures;
            distance = maxBrakingSnapshotWithSteering0_80.NativeDynamicsInfos.Distance - brakingSnapshotWithSteering0_80.NativeDynamicsInfos.Distance;
            maxBrakingMeasureWithSteering0_80 = new NativeMaxBrakingMeasure(
                maxBrakingSnapshotWithSteering0_80.NativeDynamics.SteeringControl.Position,
                timeBetweenMeasures,
                localAcceleration,
                math.length(brakingSnapshotWithSteering0_80.NativeDynamics.Velocity),
                math.length(maxBrakingSnapshotWithSteering0_80.NativeDynamics.Velocity),
                distance);

            // steering 1,00

            timeBetweenMeasures = math.max(maxBrakingSnapshotWithSteering1_00.NativeDynamics.ElapsedTime - brakingSnapshotWithSteering1_00.NativeDynamics.ElapsedTime, timeStep);
            localAcceleration = (maxBrakingSnapshotWithSteering1_00.NativeDynamics.GetLocalVector(maxBrakingSnapshotWithSteering1_00.NativeDynamics.Velocity) - brakingSnapshotWithSteering1_00.NativeDynamics.GetLocalVector(brakingSnapshotWithSteering1_00.NativeDynamics.Velocity)) / timeBetweenMeasures;
            distance = maxBrakingSnapshotWithSteering1_00.NativeDynamicsInfos.Distance - brakingSnapshotWithSteering1_00.NativeDynamicsInfos.Distance;
            maxBrakingMeasureWithSteering1_00 = new NativeMaxBrakingMeasure(
                maxBrakingSnapshotWithSteering1_00.NativeDynamics.SteeringControl.Position,
                timeBetweenMeasures,
                localAcceleration,
                math.length(brakingSnapshotWithSteering1_00.NativeDynamics.Velocity),
                math.length(maxBrakingSnapshotWithSteering1_00.NativeDynamics.Velocity),
                distance);
        }

        /// <summary>
        /// Piecewise-linear lookup over the six braking measures. The sign of steeringPosition is
        /// dropped, so left and right steering give the same result. Example: 0.5 falls in the 0.4
        /// to 0.6 band, t = (0.5 - 0.4) / 0.2 = 0.5, halfway between the 0.40 and 0.60 measures.
        /// Values above 1 return the 1.00 measure unblended, and a NaN fails every comparison and
        /// ends there too.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public NativeMaxBrakingMeasure GetMaxBrakingMeasure(float steeringPosition)
        {
            steeringPosition = math.abs(steeringPosition);
            if (steeringPosition <= 0f)
            {
                return maxBrakingMeasureWithSteering0_00;
            }
            else if (steeringPosition <= 0.2f)
            {
                // In each band t runs from 0 at the lower bound to 1 at the upper, so a boundary
                // such as 0.2 gives t = 1 here, the 0.20 measure.
                return NativeMaxBrakingMeasure.Lerp(
                    maxBrakingMeasureWithSteering0_00,
                    maxBrakingMeasureWithSteering0_20,
                    steeringPosition / 0.2f);
            }
            else if (steeringPosition <= 0.4f)
            {
                return NativeMaxBrakingMeasure.Lerp(
                    maxBrakingMeasureWithSteering0_20,
                    maxBrakingMeasureWithSteering0_40,
                    (steeringPosition - 0.2f) / 0.2f);
            }
            else if (steeringPosition <= 0.6f)
            {
                return NativeMaxBrakingMeasure.Lerp(
                    maxBrakingMeasureWithSteering0_40,
                    maxBrakingMeasureWithSteering0_60,
                    (steeringPosition - 0.4f) / 0.2f);
            }
            else if (steeringPosition <= 0.8f)
            {
                return NativeMaxBrakingMeasure.Lerp(
                    maxBrakingMeasureWithSteering0_60,
                    maxBrakingMeasureWithSteering0_80,
                    (steeringPosition - 0.6f) / 0.2f);
            }
            else if (steeringPosition <= 1f)
            {
                return NativeMaxBrakingMeasure.Lerp(
                    maxBrakingMeasureWithSteering0_80,
                    maxBrakingMeasureWithSteering1_00,
                    (steeringPosition - 0.8f) / 0.2f);
            }
            else
            {
                return maxBrakingMeasureWithSteering1_00;
            }
        }

        /// <summary>
        /// Blends two data sets field by field with one t. math.lerp computes from + t * (to -
        /// from) without clamping, so a t outside 0 to 1 extrapolates the deceleration. Example:
        /// decelerations -2 and -4 at t = 0.25 give -2.5.
        /// </summary>
        public static NativeLinearMotionData Lerp(NativeLinearMotionData from,
            NativeLinearMotionData to,
            float t)
        {
            return new NativeLinearMotionData(
                NativeLoadedEngineMeasure.Lerp(from.loadedEngineMeasure, to.loadedEngineMeasure, t),
                NativeMaxBrakingMeasure.Lerp(from.maxBrakingMeasureWithSteering0_00, to.maxBrakingMeasureWithSteering0_00, t),
                NativeMaxBrakingMeasure.Lerp(from.maxBrakingMeasureWithSteering0_20, to.maxBrakingMeasureWithSteering0_20, t),
                NativeMaxBrakingMeasure.Lerp(from.maxBrakingMeasureWithSteering0_40, to.maxBrakingMeasureWithSteering0_40, t),
                NativeMaxBrakingMeasure.Lerp(from.maxBrakingMeasureWithSteering0_60, to.maxBrakingMeasureWithSteering0_60, t),
                NativeMaxBrakingMeasure.Lerp(from.maxBrakingMeasureWithSteering0_80, to.maxBrakingMeasureWithSteering0_80, t),
                NativeMaxBrakingMeasure.Lerp(from.maxBrakingMeasureWithSteering1_00, to.maxBrakingMeasureWithSteering1_00, t),
                math.lerp(from.unloadedEngineDeceleration, to.unloadedEngineDeceleration, t)
                );
        }

        /// <summary>
        /// Converts each native measure to a LinearMotionMeasure and builds LinearMotionData in the
        /// same argument order as the field-by-field constructor.
        /// </summary>
        public LinearMotionData ConvertIntoLegacy ()
        {
            LinearMotionMeasure loadedEngineMeasure = this.loadedEngineMeasure.ConvertIntoLegacy();

            LinearMotionMeasure maxBrakingMeasureWithSteering0_00 = this.maxBrakingMeasureWithSteering0_00.ConvertIntoLegacy();
            LinearMotionMeasure maxBrakingMeasureWithSteering0_20 = this.maxBrakingMeasureWithSteering0_20.ConvertIntoLegacy();
            LinearMotionMeasure maxBrakingMeasureWithSteering0_40 = this.maxBrakingMeasureWithSteering0_40.ConvertIntoLegacy();
            LinearMotionMeasure maxBrakingMeasureWithSteering0_60 = this.maxBrakingMeasureWithSteering0_60.ConvertIntoLegacy();
            LinearMotionMeasure maxBrakingMeasureWithSteering0_80 = this.maxBrakingMeasureWithSteering0_80.ConvertIntoLegacy();
            LinearMotionMeasure maxBrakingMeasureWithSteering1_00 = this.maxBrakingMeasureWithSteering1_00.ConvertIntoLegacy();

            return new LinearMotionData(
                loadedEngineMeasure,

                maxBrakingMeasureWithSteering0_00,
                maxBrakingMeasureWithSteering0_20,
                maxBrakingMeasureWithSteering0_40,
                maxBrakingMeasureWithSteering0_60,
                maxBrakingMeasureWithSteering0_80,
                maxBrakingMeasureWithSteering1_00,

                unloadedEngineDeceleration
                );
        }
    }
}
