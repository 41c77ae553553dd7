/*
 * Contract for a rigid body used by the vehicle code. It exposes timing, mass and inertia, world
 * velocity and pose, and methods that turn impulses into velocity changes, move points and vectors
 * between local and world frames, and compare speed with thresholds. Several queries come as
 * overloads that either return a value or write through ref parameters, and many take an Axis from
 * Drasario.Common to work on one local axis.
 */
using Drasario.Common;

using UnityEngine;

namespace Drasario.Vehicle
{
    public interface IDynamics
    {
        float TimeStep { get; }

        float Frequency { get; }
        float Mass { get; }
        Vector3 InertiaTensor { get; }

        Vector3 Velocity { get; }
        Vector3 AngularVelocity { get; }

        Matrix4x4 LocalToWorld { get; }

        Vector3 Position { get; }
        Quaternion Rotation { get; }

        void Destroy();

        Vector3 GetVelocityOffset(Vector3 impulse);
        Vector3 GetVelocityOffsetAtPosition(Vector3 impulse, Vector3 velocityOffsetAnchor, Vector3 angularVelocityOffset);
        Vector3 GetAngularVelocityOffset(Vector3 angularImpulse);

        /// <summary>
        /// Results come back through the ref parameters, so callers must pass assigned variables,
        /// as C# requires for ref, and read them after the call.
        /// </summary>
        void GetVelocityOffset(Vector3 impulseIn, Vector3 angularImpulseIn, ref Vector3 velocityOffsetOut, ref Vector3 angularVelocityOffsetOut);
        void GetVelocityOffset(Vector3 impulseAnchorIn, Vector3 impulseIn, Vector3 velocityOffsetAnchorIn, ref Vector3 velocityOffsetOut, ref Vector3 angularVelocityOffsetOut);

        void GetVelocityOffset(
            Vector3 impulseAnchorIn,
            Vector3 impulseIn,
            Vector3 angularImpulseIn,
            Vector3 velocityOffsetAnchorIn,
            ref Vector3 velocityOffsetOut,
            ref Vector3 angularVelocityOffsetOut);

        /// <summary>
        /// Same inputs as the overload above, but only a linear velocity offset is written back.
        /// </summary>
        void GetVelocityOffset(
            Vector3 impulseAnchorIn,
            Vector3 impulseIn,
            Vector3 angularImpulseIn,
            Vector3 velocityOffsetAnchorIn,
            ref Vector3 velocityOffsetOut);

        Vector3 GetVelocityAtAnchor(Vector3 anchor);
        Vector3 GetVelocityAtLocalAnchor(Vector3 localAnchor);

        Vector3 GetLocalVelocity();
        Vector3 GetLocalAngularVelocity();

        void SetLocalVelocity(Vector3 localVelocity);
        void SetLocalAngularVelocity(Vector3 localAngularVelocity);

        void AddLocalVelocity(Vector3 localVelocity);
        void AddLocalAngularVelocity(Vector3 localAngularVelocity);

        /// <summary>
        /// The Axis overloads read or write one component in the body frame instead of the whole
        /// local vector.
        /// </summary>
        float GetLocalVelocity(Axis localAxis);
        float GetLocalAngularVelocity(Axis localAxis);

        void SetLocalVelocity(Axis localAxis, float localAxisVelocity);
        void SetLocalAngularVelocity(Axis localAxis, float localAxisAngularVelocity);

        Vector3 GetLocalVelocityAtAnchor(Vector3 anchor);
        Vector3 GetLocalVelocityAtLocalAnchor(Vector3 localAnchor);

        /// <summary>
        /// Comparisons come in plain and Strictly pairs for three groups: whole-body speed, speed
        /// along one local axis, and forward or backward motion.
        /// </summary>
        bool IsSlowerThan(float velocityThreshold);
        bool IsStrictlySlowerThan(float velocityThreshold);
        bool IsFasterThan(float velocityThreshold);
        bool IsStrictlyFasterThan(float velocityThreshold);

        bool IsSlowerThan(float velocityThreshold, Axis localAxis);
        bool IsStrictlySlowerThan(float velocityThreshold, Axis localAxis);
        bool IsFasterThan(float velocityThreshold, Axis localAxis);
        bool IsStrictlyFasterThan(float velocityThreshold, Axis localAxis);

        bool IsMovingForward(float velocityThreshold);
        bool IsStrictlyMovingForward(float velocityThreshold);
        bool IsMovingBack(float velocityThreshold);
        bool IsStrictlyMovingBack(float velocityThreshold);

        /// <summary>
        /// GetLocalPoint and GetLocalVector go into the body frame, while GetPoint and GetVector go
        /// back out, with separate point and vector forms.
        /// </summary>
        Vector3 GetLocalPoint(Vector3 point);
        Vector3 GetLocalVector(Vector3 vector);

        Vector3 GetPoint(Vector3 localVector);
        Vector3 GetVector(Vector3 localVector);

        /// <summary>
        /// Returns a single scalar linking an impulse at one anchor and direction to the velocity
        /// change at another anchor and direction.
        /// </summary>
        float GetImpulseToVelocityCoefficient(Vector3 impulseAnchor, Vector3 impulseVector, Vector3 velocityOffsetAnchor, Vector3 velocityOffsetVector);
    }
}
