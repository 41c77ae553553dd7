/*
 * Solves the impulse sizes for one to four coupled joint constraints acting on one vehicle body,
 * where each constraint is an anchor point and a direction with a velocity target, a distance
 * error, a bounciness and an impulse cap. Each TryCompute overload asks NativeVehicleDynamics for
 * the scalar coefficient linking every pair of constraints and assembles these into a square
 * system of matching size. It then solves that system twice: once for the velocity offsets, giving
 * ImpulseNorm after bounciness scaling and clamping, and once for the distance offsets divided by
 * the time step, giving ImpulseErrorNorm. If the system's determinant is near zero, every
 * constraint passed in is marked invalid and false is returned, and the impulse fields keep
 * whatever they held before. The two-constraint overload can first blend the yaw entry of the
 * inverse inertia it uses, and Merge averages two constraints into one.
 */
using Drasario.Common;
using Drasario.DOTS;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Plain value type with no constructor logic, so a default instance has every field zero and
    /// Valid false. Callers fill the inputs (anchor, vector, offsets, bounciness, cap), pass the
    /// struct by ref to a TryCompute overload, then read ImpulseNorm, ImpulseErrorNorm and Impulse
    /// back from the same variable.
    /// </summary>
    public struct NativeJointConstraint
    {
        /// <summary>
        /// Written by every TryCompute overload: true on success and false when the determinant
        /// check fails. The two-constraint overload also reads it on entry to decide whether yaw
        /// correction may apply.
        /// </summary>
        private bool   _valid;
        /// <summary>
        /// Point handed to NativeVehicleDynamics as the first or third argument of each coefficient
        /// query; the yaw correction also projects it onto the body's forward axis to get a lever
        /// length.
        /// </summary>
        private float3 _anchor;
        /// <summary>
        /// Direction that the scalar impulse is applied along; Impulse multiplies it by
        /// _impulseNorm, so its length scales the resulting vector directly.
        /// </summary>
        private float3 _vector;
        /// <summary>
        /// Stored, exposed and averaged by Merge, but none of the TryCompute overloads here read
        /// it.
        /// </summary>
        private float3 _velocity;
        /// <summary>
        /// Right-hand side of the velocity solve: each TryCompute divides it, or a determinant
        /// built from it, by the coefficient system to get the raw impulse before bounciness and
        /// clamping.
        /// </summary>
        private float  _velocityOffset;
        /// <summary>
        /// Multiplies the solved velocity impulse by (1 + this), so 0 leaves it unchanged and 0.5
        /// raises it by half; it is not applied to the distance-error solve.
        /// </summary>
        private float  _bouncinessCoefficient;
        /// <summary>
        /// Symmetric cap on ImpulseNorm, which is clamped to [-MaxImpulse, MaxImpulse]; a
        /// non-negative value is needed for that range to make sense, and 0 forces the impulse to
        /// zero.
        /// </summary>
        private float  _maxImpulse;
        /// <summary>
        /// Output of the velocity solve after bounciness scaling and clamping; it is left unchanged
        /// when TryCompute returns false.
        /// </summary>
        private float  _impulseNorm;
        /// <summary>
        /// Output of the distance solve, which is not clamped and not scaled by bounciness, so it
        /// can exceed MaxImpulse.
        /// </summary>
        private float  _impulseErrorNorm;
        /// <summary>
        /// Positional error that TryCompute divides by the time step to turn into a velocity-like
        /// term before solving; for example 0.01 over a 0.02 step becomes 0.5.
        /// </summary>
        private float  _distanceOffset;

        /// <summary>
        /// Multiplies Mass times the lever product in the corrected yaw inverse-inertia
        /// denominator; at 1 it leaves that product unchanged.
        /// </summary>
        private const float YAW_CORRECTION_DYNAMIC_INDEX       = 1f;
        /// <summary>
        /// Angle between the two constraint directions at which the yaw-correction gate reaches
        /// zero; directions 8 degrees or more apart get no correction.
        /// </summary>
        private const float YAW_CORRECTION_STEER_GATE_MAX_DEGREES = 8f;
        /// <summary>
        /// Exponent applied to the gate; at 1 the pow call returns the gate unchanged, so the blend
        /// is linear in the cosine ramp.
        /// </summary>
        private const float YAW_CORRECTION_STEER_GATE_POWER      = 1f;
        /// <summary>
        /// Lower bound on the product of the two forward lever lengths, below which the correction
        /// is skipped so 1 / (Mass × product) cannot blow up.
        /// </summary>
        private const float YAW_CORRECTION_MIN_LEVER_PRODUCT     = 0.0001f;
        /// <summary>
        /// Yaw correction only runs while the absolute steering input stays below this value, so
        /// for example 0.05 allows it and -0.2 does not.
        /// </summary>
        private const float YAW_CORRECTION_MAX_STEERING_INPUT    = 0.1f;

        /// <summary>
        /// Set by the TryCompute overloads and ANDed by Merge; callers should check it, or the
        /// return value, before using the impulse outputs.
        /// </summary>
        public bool Valid
        {
            get => _valid;
            set => _valid = value;
        }

        public float3 Anchor
        {
            get => _anchor;
            set => _anchor = value;
        }

        /// <summary>
        /// Used unnormalised in every coefficient query and in Impulse; only the yaw gate
        /// normalises it, and only for its own angle test.
        /// </summary>
        public float3 Vector
        {
            get => _vector;
            set => _vector = value;
        }

        public float3 Velocity
        {
            get => _velocity;
            set => _velocity = value;
        }

        public float VelocityOffset
        {
            get => _velocityOffset;
            set => _velocityOffset = value;
        }

        /// <summary>
        /// Internal because only the solvers and Merge read or write it here; it feeds the
        /// ImpulseErrorNorm solve only.
        /// </summary>
        internal float DistanceOffset
        {
            get => _distanceOffset;
            set => _distanceOffset = value;
        }

        public float ImpulseNorm
        {
            get => _impulseNorm;
            set => _impulseNorm = value;
        }

        /// <summary>
        /// Unclamped result of solving the same coefficient system with DistanceOffset / timeStep
        /// as the right-hand side.
        /// </summary>
        public float ImpulseErrorNorm
        {
            get => _impulseErrorNorm;
            set => _impulseErrorNorm = value;
        }

        /// <summary>
        /// Clamp bound for ImpulseNorm only; ImpulseErrorNorm is never limited by it.
        /// </summary>
        public float MaxImpulse
        {
            get => _maxImpulse;
            set => _maxImpulse = value;
        }

        /// <summary>
        /// Scales the direction by the solved scalar, so with Vector (0, 0, 2) and ImpulseNorm 3
        /// this yields (0, 0, 6); an unnormalised Vector changes the magnitude.
        /// </summary>
        internal float3 Impulse => _impulseNorm * _vector;

        public float BouncinessCoefficient
        {
            get => _bouncinessCoefficient;
            set => _bouncinessCoefficient = value;
        }

        /// <summary>
        /// Single-constraint solve: gets the constraint's coefficient with itself and divides the
        /// velocity and distance terms by it directly. Returns false and clears Valid if that
        /// coefficient is near zero; otherwise fills ImpulseNorm and ImpulseErrorNorm and sets
        /// Valid.
        /// </summary>
        internal static bool TryCompute(float timeStep, NativeVehicleDynamics nativeDynamics, ref NativeJointConstraint constraint)
        {
            // The same anchor and direction are passed as both pairs, giving the diagonal
            // coefficient of this constraint with itself.
            float impulseToVelocityCoefficient = nativeDynamics.GetImpulseToVelocityCoefficient(constraint.Anchor,
                                                                                                constraint.Vector,
                                                                                                constraint.Anchor,
                                                                                                constraint.Vector);
            // A near-zero coefficient would make both divisions below explode, so the constraint
            // is rejected before any output field is written.
            if (abs(impulseToVelocityCoefficient) < Constants.Epsilon)
            {
                constraint.Valid = false;
                return false;
            }

            // Example: bounciness 0.5, VelocityOffset 2 and coefficient 0.25 give 1.5 × 2 / 0.25 =
            // 12.
            float velocityImpulseNorm = (1f + constraint.BouncinessCoefficient) * constraint.VelocityOffset / impulseToVelocityCoefficient;

            // Continuing the example, a MaxImpulse of 10 clamps 12 down to 10, while -12 would
            // become -10.
            constraint.ImpulseNorm = clamp(velocityImpulseNorm, -constraint.MaxImpulse, constraint.MaxImpulse);

            // Example: DistanceOffset 0.01, timeStep 0.02 and coefficient 0.25 give 0.5 / 0.25 =
            // 2; timeStep must be non-zero because it is a divisor here.
            constraint.ImpulseErrorNorm = constraint.DistanceOffset / timeStep / impulseToVelocityCoefficient;

            constraint.Valid = true;
            return true;
        }

        /// <summary>
        /// Two-constraint solve. It may first replace the yaw entry of a local copy of the inverse
        /// inertia when both constraints point almost the same way. It then builds a 2x2
        /// coefficient system with that inertia and solves it by substituting the right-hand side
        /// into one column at a time, for both velocity and distance terms. Both constraints are
        /// invalidated together or validated together.
        /// </summary>
        internal static bool TryCompute(float timeStep, NativeVehicleDynamics nativeDynamics, ref NativeJointConstraint firstConstraint, ref NativeJointConstraint secondConstraint)
        {
            // Local copy, so the yaw correction below changes only the inertia passed to this
            // call's coefficient queries and never the dynamics object.
            float3 inertiaTensor = nativeDynamics.InvInertiaTensor;

            // Reads Valid as it arrives, meaning whatever a caller or an earlier solve left there,
            // so a pair that failed last time gets no correction on this pass.
            if (firstConstraint.Valid
             && secondConstraint.Valid
             && abs(nativeDynamics.SteeringInputPosition) < YAW_CORRECTION_MAX_STEERING_INPUT)
            {
                // cos(8°) ≈ 0.9903, the dot-product threshold at which the gate computed below
                // reaches zero.
                float yawCorrectionSteerGateCos = cos(radians(YAW_CORRECTION_STEER_GATE_MAX_DEGREES));
                const float yawCorrectionMinLeverProduct = YAW_CORRECTION_MIN_LEVER_PRODUCT;
                    // Avoid near-zero denominator in yaw correction impulse.

                float gate = saturate((dot(normalizesafe(firstConstraint.Vector),
                                           normalizesafe(secondConstraint.Vector)) - yawCorrectionSteerGateCos)
                                    / (1f - yawCorrectionSteerGateCos));
                // The gate maps the cosine between the two normalised directions linearly from
                // cos(8°)→0 to 1→1 and saturates outside that range. Parallel directions give 1;
                // 4° apart gives (0.99756 − 0.99027) / (1 − 0.99027) ≈ 0.75; opposite directions
                // give a negative dot and therefore 0.
                gate = pow(gate, YAW_CORRECTION_STEER_GATE_POWER);

                // A zero gate would make the lerp below return the original value anyway, so the
                // lever work is skipped.
                if (gate > 0f)
                {
                    // Both anchors are measured along the body's forward direction to get how far
                    // each lies ahead of or behind the reference point.
                    float3 forward = nativeDynamics.Forward;
                    // abs makes the lever a length, so one anchor in front and one behind still
                    // give a positive product.
                    float leverFirst = abs(dot(firstConstraint.Anchor, forward));
                    float leverSecond = abs(dot(secondConstraint.Anchor, forward));
                    // Example: levers 1.2 and 1.5 give a product of 1.8.
                    float leverProduct = leverFirst * leverSecond;

                    // With levers of 0.01 each, the product is 0.0001, which is not greater than
                    // the threshold, so no correction is made.
                    if (leverProduct > yawCorrectionMinLeverProduct)
                    {
                        // Mass times lever product has the units of a moment of inertia, so this
                        // is an inverse inertia: with Mass 1000 and product 1.8 it is 1 / 1800 ≈
                        // 0.000556.
                        float inertiaYawCorrectionY = 1f / (YAW_CORRECTION_DYNAMIC_INDEX * nativeDynamics.Mass * leverProduct);
                        // Blends only the y component by the gate; with gate 0.75 the result is
                        // the original value plus 0.75 × (0.000556 − original), while x and z stay
                        // as given.
                        inertiaTensor.y = lerp(nativeDynamics.InvInertiaTensor.y, inertiaYawCorrectionY, gate);
                    }
                }
            }

            // Diagonal entry for the first constraint, computed with the possibly corrected
            // inertia through the five-argument overload.
            float impulseToVelocityCoefficienta = nativeDynamics.GetImpulseToVelocityCoefficient(firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector,
                                                                                                 inertiaTensor);
            // Off-diagonal entry: the second constraint's anchor and direction are paired with the
            // first's.
            float impulseToVelocityCoefficientb = nativeDynamics.GetImpulseToVelocityCoefficient(secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector,
                                                                                                 inertiaTensor);
            float impulseToVelocityCoefficientc = -impulseToVelocityCoefficientb;
            // Diagonal entry for the second constraint with itself.
            float impulseToVelocityCoefficientd = nativeDynamics.GetImpulseToVelocityCoefficient(secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector,
                                                                                                 secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector,
                                                                                                 inertiaTensor);

            // The four entries go in the order a, b, c, d; each solve below swaps the right-hand
            // side into the first or second position of each row, so the system's rows are (a, b)
            // and (c, d).
            float impulseToVelocityCoefficient = MathUtils.Determinant2x2(impulseToVelocityCoefficienta,
                                                                          impulseToVelocityCoefficientb,
                                                                          impulseToVelocityCoefficientc,
                                                                          impulseToVelocityCoefficientd);
            // A near-singular system cannot be solved; both constraints are marked invalid and
            // their impulse outputs are left untouched.
            if (abs(impulseToVelocityCoefficient) < Constants.Epsilon)
            {
                firstConstraint.Valid = false;
                secondConstraint.Valid = false;
                return false;
            }

            // First unknown: the velocity offsets replace the first column (a, c).
            float velocityImpulseNorma = MathUtils.Determinant2x2(firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientb,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientd);
            // The first constraint's own bounciness scales its solved value after the division,
            // not the right-hand side.
            float velocityImpulseNormb = (1f + firstConstraint.BouncinessCoefficient) * velocityImpulseNorma / impulseToVelocityCoefficient;
            // Second unknown: the velocity offsets replace the second column (b, d).
            float velocityImpulseNormc = MathUtils.Determinant2x2(impulseToVelocityCoefficienta,
                                                                  firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientc,
                                                                  secondConstraint.VelocityOffset);
            // Scaled by the second constraint's bounciness independently of the first.
            float velocityImpulseNormd = (1f + secondConstraint.BouncinessCoefficient) * velocityImpulseNormc / impulseToVelocityCoefficient;
            
            // Each constraint is clamped by its own cap after solving, so a clamped first impulse
            // does not re-balance the second.
            firstConstraint.ImpulseNorm = clamp(velocityImpulseNormb, -firstConstraint.MaxImpulse, firstConstraint.MaxImpulse);
            secondConstraint.ImpulseNorm = clamp(velocityImpulseNormd, -secondConstraint.MaxImpulse, secondConstraint.MaxImpulse);

            // Divided once and reused in both error solves; a zero timeStep would make these
            // infinite.
            float distanceOffseta = firstConstraint.DistanceOffset / timeStep;
            float distanceOffsetb = secondConstraint.DistanceOffset / timeStep;

            // Same column substitution as the velocity solve but with the distance terms, and with
            // no bounciness or clamp.
            firstConstraint.ImpulseErrorNorm = MathUtils.Determinant2x2(distanceOffseta,
                                                                        impulseToVelocityCoefficientb,
                                                                        distanceOffsetb,
                                                                        impulseToVelocityCoefficientd)
                                             / impulseToVelocityCoefficient;
            // Second unknown of the distance system, divided by the same determinant.
            secondConstraint.ImpulseErrorNorm = MathUtils.Determinant2x2(impulseToVelocityCoefficienta,
                                                                         distanceOffseta,
                                                                         impulseToVelocityCoefficientc,
                                                                         distanceOffsetb)
                                              / impulseToVelocityCoefficient;

            // Both flags are set only after every output has been written, so the yaw check on the
            // next call sees these values.
            firstConstraint.Valid = true;
            secondConstraint.Valid = true;
            return true;
        }

        /// <summary>
        /// Three-constraint solve. It queries six coefficients and mirrors them into a symmetric
        /// 3x3 system, then solves it by column substitution for the velocity and distance
        /// right-hand sides. With no cross-coupling it reduces to three independent
        /// single-constraint solves; for example diagonals of 0.5 and velocity offsets 1, 2, 3 give
        /// determinant 0.125 and raw impulses 2, 4, 6 before bounciness. No yaw correction is
        /// applied in this overload.
        /// </summary>
        internal static bool TryCompute(float                  timeStep,
                                        NativeVehicleDynamics  nativeDynamics,
                                        ref NativeJointConstraint firstConstraint,
                                        ref NativeJointConstraint secondConstraint,
                                        ref NativeJointConstraint thirdConstraint)
        {
            // Row 1: the first constraint is the second pair in each query here, with the first,
            // second and third constraints as the first pair.
            float impulseToVelocityCoefficienta = nativeDynamics.GetImpulseToVelocityCoefficient(firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector);
            // Coupling of the second constraint into the first; reused below as the mirrored entry
            // d.
            float impulseToVelocityCoefficientb = nativeDynamics.GetImpulseToVelocityCoefficient(secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector);
            float impulseToVelocityCoefficientc = nativeDynamics.GetImpulseToVelocityCoefficient(thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector);
            // Mirrors b into the second row, so the matrix is symmetric and the query is not
            // repeated.
            float impulseToVelocityCoefficientd = impulseToVelocityCoefficientb;
            float impulseToVelocityCoefficiente = nativeDynamics.GetImpulseToVelocityCoefficient(secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector,
                                                                                                 secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector);
            // Coupling of the third constraint into the second; mirrored below as h.
            float impulseToVelocityCoefficientf = nativeDynamics.GetImpulseToVelocityCoefficient(thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector,
                                                                                                 secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector);
            // g and h are copies of c and f, completing the symmetric lower triangle with six
            // queries in all.
            float impulseToVelocityCoefficientg = impulseToVelocityCoefficientc;
            float impulseToVelocityCoefficienth = impulseToVelocityCoefficientf;
            float impulseToVelocityCoefficienti = nativeDynamics.GetImpulseToVelocityCoefficient(thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector,
                                                                                                 thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector);

            // Arguments are the nine entries row by row, (a b c / d e f / g h i), which the
            // substitutions below rely on.
            float impulseToVelocityCoefficient = MathUtils.Determinant3x3(impulseToVelocityCoefficienta,
                                                                          impulseToVelocityCoefficientb,
                                                                          impulseToVelocityCoefficientc,
                                                                          impulseToVelocityCoefficientd,
                                                                          impulseToVelocityCoefficiente,
                                                                          impulseToVelocityCoefficientf,
                                                                          impulseToVelocityCoefficientg,
                                                                          impulseToVelocityCoefficienth,
                                                                          impulseToVelocityCoefficienti);
            // A near-zero determinant invalidates all three constraints and leaves their impulse
            // outputs as they were.
            if (abs(impulseToVelocityCoefficient) < Constants.Epsilon)
            {
                firstConstraint.Valid = false;
                secondConstraint.Valid = false;
                thirdConstraint.Valid = false;
                return false;
            }

            // First column (a, d, g) replaced by the three velocity offsets.
            float velocityImpulseNorma = MathUtils.Determinant3x3(firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientb,
                                                                  impulseToVelocityCoefficientc,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficiente,
                                                                  impulseToVelocityCoefficientf,
                                                                  thirdConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficienth,
                                                                  impulseToVelocityCoefficienti);
            // Only the first constraint's bounciness scales this result.
            float velocityImpulseNormb = (1f + firstConstraint.BouncinessCoefficient) * velocityImpulseNorma / impulseToVelocityCoefficient;
            // Second column (b, e, h) replaced by the velocity offsets.
            float velocityImpulseNormc = MathUtils.Determinant3x3(impulseToVelocityCoefficienta,
                                                                  firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientc,
                                                                  impulseToVelocityCoefficientd,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientf,
                                                                  impulseToVelocityCoefficientg,
                                                                  thirdConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficienti);
            float velocityImpulseNormd = (1f + secondConstraint.BouncinessCoefficient) * velocityImpulseNormc / impulseToVelocityCoefficient;
            // Third column (c, f, i) replaced by the velocity offsets.
            float velocityImpulseNorme = MathUtils.Determinant3x3(impulseToVelocityCoefficienta,
                                                                  impulseToVelocityCoefficientb,
                                                                  firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientd,
                                                                  impulseToVelocityCoefficiente,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientg,
                                                                  impulseToVelocityCoefficienth,
                                                                  thirdConstraint.VelocityOffset);
            float velocityImpulseNormf = (1f + thirdConstraint.BouncinessCoefficient) * velocityImpulseNorme / impulseToVelocityCoefficient;

            // Each impulse is clamped to its own cap independently after the coupled solve.
            firstConstraint.ImpulseNorm = clamp(velocityImpulseNormb, -firstConstraint.MaxImpulse, firstConstraint.MaxImpulse);
            secondConstraint.ImpulseNorm = clamp(velocityImpulseNormd, -secondConstraint.MaxImpulse, secondConstraint.MaxImpulse);
            thirdConstraint.ImpulseNorm = clamp(velocityImpulseNormf, -thirdConstraint.MaxImpulse, thirdConstraint.MaxImpulse);

            // Distance offsets become velocity-like terms before the error solve; timeStep must be
            // non-zero.
            float distanceOffseta = firstConstraint.DistanceOffset / timeStep;
            float distanceOffsetb = secondConstraint.DistanceOffset / timeStep;
            float distanceOffsetc = thirdConstraint.DistanceOffset / timeStep;

            // Error solve for the first constraint, with the distance terms in the first column
            // and no bounciness or clamp.
            firstConstraint.ImpulseErrorNorm = MathUtils.Determinant3x3(distanceOffseta,
                                                                        impulseToVelocityCoefficientb,
                                                                        impulseToVelocityCoefficientc,
                                                                        distanceOffsetb,
                                                                        impulseToVelocityCoefficiente,
                                                                        impulseToVelocityCoefficientf,
                                                                        distanceOffsetc,
                                                                        impulseToVelocityCoefficienth,
                                                                        impulseToVelocityCoefficienti)
                                             / impulseToVelocityCoefficient;
            // Distance terms in the second column.
            secondConstraint.ImpulseErrorNorm = MathUtils.Determinant3x3(impulseToVelocityCoefficienta,
                                                                         distanceOffseta,
                                                                         impulseToVelocityCoefficientc,
                                                                         impulseToVelocityCoefficientd,
                                                                         distanceOffsetb,
                                                                         impulseToVelocityCoefficientf,
                                                                         impulseToVelocityCoefficientg,
                                                                         distanceOffsetc,
                                                                         impulseToVelocityCoefficienti)
                                              / impulseToVelocityCoefficient;
            // Distance terms in the third column.
            thirdConstraint.ImpulseErrorNorm = MathUtils.Determinant3x3(impulseToVelocityCoefficienta,
                                                                        impulseToVelocityCoefficientb,
                                                                        distanceOffseta,
                                                                        impulseToVelocityCoefficientd,
                                                                        impulseToVelocityCoefficiente,
                                                                        distanceOffsetb,
                                                                        impulseToVelocityCoefficientg,
                                                                        impulseToVelocityCoefficienth,
                                                                        distanceOffsetc)
                                             / impulseToVelocityCoefficient;
            
            // Flags are set together, so the three constraints always share one validity after
            // this call.
            firstConstraint.Valid = true;
            secondConstraint.Valid = true;
            thirdConstraint.Valid = true;
            return true;
        }

        /// <summary>
        /// Four-constraint solve with the same scheme as the three-constraint overload: ten
        /// coefficient queries are mirrored into a symmetric 4x4 system, which is solved by
        /// substituting the velocity and then the distance right-hand side into each column in
        /// turn. On failure all four are invalidated; on success each gets its own bounciness
        /// scaling and clamp.
        /// </summary>
        internal static bool TryCompute(float                  timeStep,
                                        NativeVehicleDynamics  nativeDynamics,
                                        ref NativeJointConstraint firstConstraint,
                                        ref NativeJointConstraint secondConstraint,
                                        ref NativeJointConstraint thirdConstraint,
                                        ref NativeJointConstraint fourthConstraint)
        {
            // Row 1 is filled by querying each constraint against the first one.
            float impulseToVelocityCoefficienta = nativeDynamics.GetImpulseToVelocityCoefficient(firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector);
            // Coupling of the second constraint into the first; reused as e.
            float impulseToVelocityCoefficientb = nativeDynamics.GetImpulseToVelocityCoefficient(secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector);
            float impulseToVelocityCoefficientc = nativeDynamics.GetImpulseToVelocityCoefficient(thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector);
            // Coupling of the fourth constraint into the first; reused as m.
            float impulseToVelocityCoefficientd = nativeDynamics.GetImpulseToVelocityCoefficient(fourthConstraint.Anchor,
                                                                                                 fourthConstraint.Vector,
                                                                                                 firstConstraint.Anchor,
                                                                                                 firstConstraint.Vector);
            // Mirrored entry, so only the upper triangle and diagonal are queried.
            float impulseToVelocityCoefficiente = impulseToVelocityCoefficientb;
            // Diagonal entry for the second constraint.
            float impulseToVelocityCoefficientf = nativeDynamics.GetImpulseToVelocityCoefficient(secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector,
                                                                                                 secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector);
            float impulseToVelocityCoefficientg = nativeDynamics.GetImpulseToVelocityCoefficient(thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector,
                                                                                                 secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector);
            // Coupling of the fourth constraint into the second; reused as n.
            float impulseToVelocityCoefficienth = nativeDynamics.GetImpulseToVelocityCoefficient(fourthConstraint.Anchor,
                                                                                                 fourthConstraint.Vector,
                                                                                                 secondConstraint.Anchor,
                                                                                                 secondConstraint.Vector);
            // i and j copy c and g, so the third row's left part mirrors the third column.
            float impulseToVelocityCoefficienti = impulseToVelocityCoefficientc;
            float impulseToVelocityCoefficientj = impulseToVelocityCoefficientg;
            float impulseToVelocityCoefficientk = nativeDynamics.GetImpulseToVelocityCoefficient(thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector,
                                                                                                 thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector);
            // Coupling of the fourth constraint into the third; reused as o.
            float impulseToVelocityCoefficientl = nativeDynamics.GetImpulseToVelocityCoefficient(fourthConstraint.Anchor,
                                                                                                 fourthConstraint.Vector,
                                                                                                 thirdConstraint.Anchor,
                                                                                                 thirdConstraint.Vector);
            // The fourth row copies d, h and l, completing the symmetric matrix.
            float impulseToVelocityCoefficientm = impulseToVelocityCoefficientd;
            float impulseToVelocityCoefficientn = impulseToVelocityCoefficienth;
            float impulseToVelocityCoefficiento = impulseToVelocityCoefficientl;
            // Diagonal entry for the fourth constraint, the last of the ten queries.
            float impulseToVelocityCoefficientp = nativeDynamics.GetImpulseToVelocityCoefficient(fourthConstraint.Anchor,
                                                                                                 fourthConstraint.Vector,
                                                                                                 fourthConstraint.Anchor,
                                                                                                 fourthConstraint.Vector);

            // The sixteen entries are passed row by row, (a b c d / e f g h / i j k l / m n o p).
            float impulseToVelocityCoefficient = MathUtils.Determinant4x4(impulseToVelocityCoefficienta,
                                                                          impulseToVelocityCoefficientb,
                                                                          impulseToVelocityCoefficientc,
                                                                          impulseToVelocityCoefficientd,
                                                                          impulseToVelocityCoefficiente,
                                                                          impulseToVelocityCoefficientf,
                                                                          impulseToVelocityCoefficientg,
                                                                          impulseToVelocityCoefficienth,
                                                                          impulseToVelocityCoefficienti,
                                                                          impulseToVelocityCoefficientj,
                                                                          impulseToVelocityCoefficientk,
                                                                          impulseToVelocityCoefficientl,
                                                                          impulseToVelocityCoefficientm,
                                                                          impulseToVelocityCoefficientn,
                                                                          impulseToVelocityCoefficiento,
                                                                          impulseToVelocityCoefficientp);
            // A near-zero determinant invalidates all four constraints and returns before any
            // impulse output is written.
            if (abs(impulseToVelocityCoefficient) < Constants.Epsilon)
            {
                firstConstraint.Valid = false;
                secondConstraint.Valid = false;
                thirdConstraint.Valid = false;
                fourthConstraint.Valid = false;
                return false;
            }

            // First column (a, e, i, m) replaced by the four velocity offsets.
            float velocityImpulseNorma = MathUtils.Determinant4x4(firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientb,
                                                                  impulseToVelocityCoefficientc,
                                                                  impulseToVelocityCoefficientd,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientf,
                                                                  impulseToVelocityCoefficientg,
                                                                  impulseToVelocityCoefficienth,
                                                                  thirdConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientj,
                                                                  impulseToVelocityCoefficientk,
                                                                  impulseToVelocityCoefficientl,
                                                                  fourthConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientn,
                                                                  impulseToVelocityCoefficiento,
                                                                  impulseToVelocityCoefficientp);
            // Scaled by the first constraint's bounciness only.
            float velocityImpulseNormb = (1f + firstConstraint.BouncinessCoefficient) * velocityImpulseNorma / impulseToVelocityCoefficient;
            // Second column (b, f, j, n) replaced by the velocity offsets.
            float velocityImpulseNormc = MathUtils.Determinant4x4(impulseToVelocityCoefficienta,
                                                                  firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientc,
                                                                  impulseToVelocityCoefficientd,
                                                                  impulseToVelocityCoefficiente,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientg,
                                                                  impulseToVelocityCoefficienth,
                                                                  impulseToVelocityCoefficienti,
                                                                  thirdConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientk,
                                                                  impulseToVelocityCoefficientl,
                                                                  impulseToVelocityCoefficientm,
                                                                  fourthConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficiento,
                                                                  impulseToVelocityCoefficientp);
            float velocityImpulseNormd = (1f + secondConstraint.BouncinessCoefficient) * velocityImpulseNormc / impulseToVelocityCoefficient;
            // Third column (c, g, k, o) replaced by the velocity offsets.
            float velocityImpulseNorme = MathUtils.Determinant4x4(impulseToVelocityCoefficienta,
                                                                  impulseToVelocityCoefficientb,
                                                                  firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientd,
                                                                  impulseToVelocityCoefficiente,
                                                                  impulseToVelocityCoefficientf,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficienth,
                                                                  impulseToVelocityCoefficienti,
                                                                  impulseToVelocityCoefficientj,
                                                                  thirdConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientl,
                                                                  impulseToVelocityCoefficientm,
                                                                  impulseToVelocityCoefficientn,
                                                                  fourthConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientp);
            float velocityImpulseNormf = (1f + thirdConstraint.BouncinessCoefficient) * velocityImpulseNorme / impulseToVelocityCoefficient;
            // Fourth column (d, h, l, p) replaced by the velocity offsets.
            float velocityImpulseNormg = MathUtils.Determinant4x4(impulseToVelocityCoefficienta,
                                                                  impulseToVelocityCoefficientb,
                                                                  impulseToVelocityCoefficientc,
                                                                  firstConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficiente,
                                                                  impulseToVelocityCoefficientf,
                                                                  impulseToVelocityCoefficientg,
                                                                  secondConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficienti,
                                                                  impulseToVelocityCoefficientj,
                                                                  impulseToVelocityCoefficientk,
                                                                  thirdConstraint.VelocityOffset,
                                                                  impulseToVelocityCoefficientm,
                                                                  impulseToVelocityCoefficientn,
                                                                  impulseToVelocityCoefficiento,
                                                                  fourthConstraint.VelocityOffset);
            // Scaled by the fourth constraint's bounciness only.
            float velocityImpulseNormh = (1f + fourthConstraint.BouncinessCoefficient) * velocityImpulseNormg / impulseToVelocityCoefficient;

            // Clamping happens after the coupled solve, so a clamped impulse is not fed back into
            // the others.
            firstConstraint.ImpulseNorm = clamp(velocityImpulseNormb, -firstConstraint.MaxImpulse, firstConstraint.MaxImpulse);
            secondConstraint.ImpulseNorm = clamp(velocityImpulseNormd, -secondConstraint.MaxImpulse, secondConstraint.MaxImpulse);
            thirdConstraint.ImpulseNorm = clamp(velocityImpulseNormf, -thirdConstraint.MaxImpulse, thirdConstraint.MaxImpulse);
            fourthConstraint.ImpulseNorm = clamp(velocityImpulseNormh, -fourthConstraint.MaxImpulse, fourthConstraint.MaxImpulse);

            // Each distance offset is divided by timeStep before the error solve, which needs a
            // non-zero step.
            float distanceOffseta = firstConstraint.DistanceOffset / timeStep;
            float distanceOffsetb = secondConstraint.DistanceOffset / timeStep;
            float distanceOffsetc = thirdConstraint.DistanceOffset / timeStep;
            float distanceOffsetd = fourthConstraint.DistanceOffset / timeStep;

            // Error solve, with the distance terms in the first column, divided by the same
            // determinant, and no clamp.
            firstConstraint.ImpulseErrorNorm = MathUtils.Determinant4x4(distanceOffseta,
                                                                        impulseToVelocityCoefficientb,
                                                                        impulseToVelocityCoefficientc,
                                                                        impulseToVelocityCoefficientd,
                                                                        distanceOffsetb,
                                                                        impulseToVelocityCoefficientf,
                                                                        impulseToVelocityCoefficientg,
                                                                        impulseToVelocityCoefficienth,
                                                                        distanceOffsetc,
                                                                        impulseToVelocityCoefficientj,
                                                                        impulseToVelocityCoefficientk,
                                                                        impulseToVelocityCoefficientl,
                                                                        distanceOffsetd,
                                                                        impulseToVelocityCoefficientn,
                                                                        impulseToVelocityCoefficiento,
                                                                        impulseToVelocityCoefficientp)
                                             / impulseToVelocityCoefficient;
            // Distance terms in the second column.
            secondConstraint.ImpulseErrorNorm = MathUtils.Determinant4x4(impulseToVelocityCoefficienta,
                                                                         distanceOffseta,
                                                                         impulseToVelocityCoefficientc,
                                                                         impulseToVelocityCoefficientd,
                                                                         impulseToVelocityCoefficiente,
                                                                         distanceOffsetb,
                                                                         impulseToVelocityCoefficientg,
                                                                         impulseToVelocityCoefficienth,
                                                                         impulseToVelocityCoefficienti,
                                                                         distanceOffsetc,
                                                                         impulseToVelocityCoefficientk,
                                                                         impulseToVelocityCoefficientl,
                                                                         impulseToVelocityCoefficientm,
                                                                         distanceOffsetd,
                                                                         impulseToVelocityCoefficiento,
                                                                         impulseToVelocityCoefficientp)
                                              / impulseToVelocityCoefficient;
            // Distance terms in the third column.
            thirdConstraint.ImpulseErrorNorm = MathUtils.Determinant4x4(impulseToVelocityCoefficienta,
                                                                        impulseToVelocityCoefficientb,
                                                                        distanceOffseta,
                                                                        impulseToVelocityCoefficientd,
                                                                        impulseToVelocityCoefficiente,
                                                                        impulseToVelocityCoefficientf,
                                                                        distanceOffsetb,
                                                                        impulseToVelocityCoefficienth,
                                                                        impulseToVelocityCoefficienti,
                                                                        impulseToVelocityCoefficientj,
                                                                        distanceOffsetc,
                                                                        impulseToVelocityCoefficientl,
                                                                        impulseToVelocityCoefficientm,
                                                                        impulseToVelocityCoefficientn,
                                                                        distanceOffsetd,
                                                                        impulseToVelocityCoefficientp)
                                             / impulseToVelocityCoefficient;
            // Distance terms in the fourth column.
            fourthConstraint.ImpulseErrorNorm = MathUtils.Determinant4x4(impulseToVelocityCoefficienta,
                                                                         impulseToVelocityCoefficientb,
                                                                         impulseToVelocityCoefficientc,
                                                                         distanceOffseta,
                                                                         impulseToVelocityCoefficiente,
                                                                         impulseToVelocityCoefficientf,
                                                                         impulseToVelocityCoefficientg,
                                                                         distanceOffsetb,
                                                                         impulseToVelocityCoefficienti,
                                                                         impulseToVelocityCoefficientj,
                                                                         impulseToVelocityCoefficientk,
                                                                         distanceOffsetc,
                                                                         impulseToVelocityCoefficientm,
                                                                         impulseToVelocityCoefficientn,
                                                                         impulseToVelocityCoefficiento,
                                                                         distanceOffsetd)
                                              / impulseToVelocityCoefficient;
            
            // All four flags are set only after every output is written.
            firstConstraint.Valid = true;
            secondConstraint.Valid = true;
            thirdConstraint.Valid = true;
            fourthConstraint.Valid = true;
            return true;
        }

        /// <summary>
        /// Builds one constraint as the component-wise mean of two, including the already solved
        /// impulse outputs. The result is valid only if both inputs are.
        /// </summary>
        internal static NativeJointConstraint Merge(NativeJointConstraint firstConstraint, NativeJointConstraint secondConstraint)
        {
            // AND, so merging with an invalid constraint yields an invalid result even though the
            // averages are still filled in.
            bool  valid = firstConstraint.Valid && secondConstraint.Valid;

            // Midpoint of the two anchors.
            float3 anchor = (firstConstraint.Anchor + secondConstraint.Anchor) * 0.5f;
            // The average is not renormalised: (1,0,0) and (0,1,0) give (0.5,0.5,0) with length
            // about 0.707, which also shrinks Impulse by that factor.
            float3 v = (firstConstraint.Vector + secondConstraint.Vector) * 0.5f;
            float3 velocity = (firstConstraint.Velocity + secondConstraint.Velocity) * 0.5f;
            float velocityOffset = (firstConstraint.VelocityOffset + secondConstraint.VelocityOffset) * 0.5f;
            float bouncinessCoefficient = (firstConstraint.BouncinessCoefficient + secondConstraint.BouncinessCoefficient) * 0.5f;
            // The cap is averaged too, so a merged ImpulseNorm can exceed the smaller of the two
            // original caps.
            float maxImpulse = (firstConstraint.MaxImpulse + secondConstraint.MaxImpulse) * 0.5f;
            // Averages the solved impulses rather than re-solving, so the result reflects the
            // inputs' last TryCompute outputs.
            float impulseNorm = (firstConstraint.ImpulseNorm + secondConstraint.ImpulseNorm) * 0.5f;
            float impulseErrorNorm = (firstConstraint.ImpulseErrorNorm + secondConstraint.ImpulseErrorNorm) * 0.5f;
            float distanceOffset = (firstConstraint.DistanceOffset + secondConstraint.DistanceOffset) * 0.5f;

            // Assigned through the properties; every field is set, so nothing keeps its default.
            return new NativeJointConstraint
            {
                Valid = valid,
                Anchor = anchor,
                Vector = v,
                Velocity = velocity,
                VelocityOffset = velocityOffset,
                BouncinessCoefficient = bouncinessCoefficient,
                MaxImpulse = maxImpulse,
                ImpulseNorm = impulseNorm,
                ImpulseErrorNorm = impulseErrorNorm,
                DistanceOffset = distanceOffset,
            };
        }
    }
}
