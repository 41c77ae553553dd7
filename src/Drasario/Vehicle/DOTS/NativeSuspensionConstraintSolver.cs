/*
 * Solves up to four suspension constraints together. It finds one impulse magnitude per
 * constraint, along that constraint's direction, chosen so the velocity change at each anchor
 * along its direction equals minus its current velocity there. Callers fill the four slot fields
 * with a PreSimulate overload and then call Simulate. Simulate gathers the usable slots in slot
 * order, builds a response matrix through cp and solves it with Cramer's rule. It then applies the
 * impulses to the NativeVehicleDynamics passed by ref and stores the solved constraints back with
 * IsUsable cleared. GetIsUsable and SetIsUsable read and toggle that flag per slot, and while
 * IsActive is false neither PreSimulate nor Simulate changes anything.
 */
using Drasario.DOTS;
using Unity.Collections;
using Unity.Mathematics;

namespace Drasario.Vehicle.DOTS {
   internal struct NativeSuspensionConstraintSolver {
      /// <summary>
      /// Gate checked by every PreSimulate overload and by Simulate; when false, slots keep their
      /// last contents and no impulse is applied.
      /// </summary>
      public bool IsActive { get; set; }

      /// <summary>
      /// Picks which GetUsableConstraints overload Simulate uses, so slots above this count are
      /// never read by Simulate even if they were filled.
      /// </summary>
      readonly int _maxConstraintNb;

      /// <summary>
      /// The four constraint slots, filled by PreSimulate, read and rewritten by Simulate, and
      /// toggled through SetIsUsable with index 0 to 3.
      /// </summary>
      NativeSuspensionConstraint _constraint1;
      NativeSuspensionConstraint _constraint2;
      NativeSuspensionConstraint _constraint3;
      NativeSuspensionConstraint _constraint4;

      #region Constructors
      /// <summary>
      /// Every slot starts unusable, so a Simulate call before any PreSimulate changes nothing.
      /// </summary>
      public NativeSuspensionConstraintSolver(int maxConstraintNb, bool isActive = true) {
         IsActive = isActive;
         // Stored as given; Simulate handles only the values 1 to 4, and any other value leaves
         // usableConstraintNb at 0, so Simulate does nothing.
         _maxConstraintNb = maxConstraintNb;

         _constraint1 = new NativeSuspensionConstraint {
            IsUsable = false,
         };
         _constraint2 = new NativeSuspensionConstraint {
            IsUsable = false,
         };
         _constraint3 = new NativeSuspensionConstraint {
            IsUsable = false,
         };
         _constraint4 = new NativeSuspensionConstraint {
            IsUsable = false,
         };
      }
      #endregion

      #region Pre-Simulate
      #region 1 Constraint
      /// <summary>
      /// Replaces slot 1 as a whole, so nothing from the previous step, such as the Impulse
      /// Simulate stored, carries over; isApplied becomes the slot's IsUsable flag.
      /// </summary>
      public void PreSimulate(bool isApplied, float3 localAnchor, float3 localDirection) {
         if(IsActive) {
            _constraint1 = new NativeSuspensionConstraint {
               IsUsable = isApplied,
               LocalAnchor = localAnchor,
               LocalDirection = localDirection,
            };
         }
      }
      #endregion

      #region 2 Constraint
      /// <summary>
      /// Each larger overload calls the next smaller one and then writes its own last slot, so
      /// slots above the overload's count keep their earlier contents; after a 4-constraint call, a
      /// 2-constraint call leaves slots 3 and 4 as they were.
      /// </summary>
      public void PreSimulate(bool isApplied1, float3 localAnchor1, float3 localDirection1, bool isApplied2, float3 localAnchor2, float3 localDirection2) {
         if(IsActive) {
            PreSimulate(isApplied1, localAnchor1, localDirection1);
            _constraint2 = new NativeSuspensionConstraint {
               IsUsable = isApplied2,
               LocalAnchor = localAnchor2,
               LocalDirection = localDirection2,
            };
         }
      }
      #endregion

      #region 3 Constraint
      public void PreSimulate(bool isApplied1, float3 localAnchor1, float3 localDirection1,
                              bool isApplied2, float3 localAnchor2, float3 localDirection2, bool isApplied3, float3 localAnchor3,
                              float3 localDirection3) {
         if(IsActive) {
            PreSimulate(isApplied1, localAnchor1, localDirection1, isApplied2, localAnchor2, localDirection2);
            _constraint3 = new NativeSuspensionConstraint {
               IsUsable = isApplied3,
               LocalAnchor = localAnchor3,
               LocalDirection = localDirection3,
            };
         }
      }
      #endregion

      #region 4 Constraint
      public void PreSimulate(
         bool isApplied1, float3 localAnchor1, float3 localDirection1, bool isApplied2, float3 localAnchor2, float3 localDirection2,
         bool isApplied3, float3 localAnchor3, float3 localDirection3, bool isApplied4, float3 localAnchor4, float3 localDirection4) {
         if(IsActive) {
            PreSimulate(isApplied1, localAnchor1, localDirection1, isApplied2, localAnchor2, localDirection2, isApplied3, localAnchor3,
                        localDirection3);
            _constraint4 = new NativeSuspensionConstraint {
               IsUsable = isApplied4,
               LocalAnchor = localAnchor4,
               LocalDirection = localDirection4,
            };
         }
      }
      #endregion
      #endregion

      /// <summary>
      /// Only slots marked usable at the time of the call take part. After gathering them it picks
      /// one branch by their count, reads all anchor velocities and builds all matrix entries, and
      /// only then applies the impulses.
      /// </summary>
      public void Simulate(ref NativeVehicleDynamics nativeDynamics) {
         if(IsActive) {
            // The locals start at default so every branch can name all four, even those
            // GetUsableConstraints leaves unfilled.
            int usableConstraintNb = 0;
            NativeSuspensionConstraint constraint1 = default;
            NativeSuspensionConstraint constraint2 = default;
            NativeSuspensionConstraint constraint3 = default;
            NativeSuspensionConstraint constraint4 = default;

            // Get usable constraints.
            if(_maxConstraintNb == 1) {
               usableConstraintNb = GetUsableConstraints(out constraint1);
            }
            else if(_maxConstraintNb == 2) {
               usableConstraintNb = GetUsableConstraints(out constraint1, out constraint2);
            }
            else if(_maxConstraintNb == 3) {
               usableConstraintNb = GetUsableConstraints(out constraint1, out constraint2, out constraint3);
            }
            else if(_maxConstraintNb == 4) {
               // Usable slots are packed to the front in slot order: with a maximum of 4 and only
               // slots 2 and 4 usable, constraint1 gets slot 2, constraint2 gets slot 4, the count
               // is 2 and the 2-constraint branch solves them.
               usableConstraintNb = GetUsableConstraints(out constraint1, out constraint2, out constraint3, out constraint4);
            }

            // Output only; each AddImpulseAtAnchor call overwrites it and nothing here reads it.
            float3 anchorOffset;

            if(usableConstraintNb == 1) {
               float3 velocityOffset = float3.zero;
               float3 angularVelocityOffset = float3.zero;

               // The target is minus the anchor's current velocity along the direction: moving at
               // 0.5 along it gives -0.5.
               double localVelocity = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint1.LocalAnchor), constraint1.LocalDirection);
               // Both offsets start at zero and GetVelocityOffset fills them through ref.
               nativeDynamics.GetVelocityOffset(constraint1.LocalAnchor, constraint1.LocalDirection, constraint1.LocalAnchor, ref angularVelocityOffset,
                                                ref velocityOffset);

               double k = math.dot(angularVelocityOffset, constraint1.LocalDirection);
               // With localVelocity -0.5 and k 2 the magnitude is -0.25; if k is 0, the double
               // division gives infinity or NaN instead of throwing.
               double impulseMagnitude = localVelocity / k;

               // Apply impulses.
               constraint1.Impulse = (float)impulseMagnitude * nativeDynamics.GetVector(constraint1.LocalDirection);
               // The stored copy is marked spent, so slot 1 is skipped on the next Simulate unless
               // PreSimulate or SetIsUsable sets it usable again.
               constraint1.IsUsable = false;
               _constraint1 = constraint1;
               // Both the impulse and the anchor go through GetVector before AddImpulseAtAnchor;
               // the two zero arguments are passed unchanged in every branch.
               nativeDynamics.AddImpulseAtAnchor(constraint1.Impulse, nativeDynamics.GetVector(constraint1.LocalAnchor), out anchorOffset, 0f, 0f);
            }
            else if(usableConstraintNb == 2) {
               // Both targets are read before any impulse is applied, so neither sees the other's
               // impulse.
               double localVelocity1 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint1.LocalAnchor), constraint1.LocalDirection);
               double localVelocity2 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint2.LocalAnchor), constraint2.LocalDirection);

               // Each constraint is probed with an impulse along its own direction, and its
               // magnitude later scales GetVector of that same direction.
               float3 impulse1 = constraint1.LocalDirection;
               float3 impulse2 = constraint2.LocalDirection;

               // kij is the velocity change at anchor i along direction i caused by impulse j at
               // anchor j, so row i belongs to the constrained anchor and column j to the pushing
               // one; k12 and k21 carry the coupling between the two constraints.
               double k11 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k12 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k21 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k22 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint2.LocalAnchor), constraint2.LocalDirection);

               // Cramer's rule: mag1Num replaces column 1 of the matrix with the targets.
               double mag1Num = MathUtils.Determinant2x2(localVelocity1, k12, localVelocity2, k22);

               // This numerator replaces column 2, so it yields the second
               // magnitude.
               double mag2Num = MathUtils.Determinant2x2(k11, localVelocity1, k21, localVelocity2);

               // Reading the arguments row by row, K = [[2,1],[1,2]] with targets 3 and 3 gives
               // dDen 3, mag1Num 3 and mag2Num 3, so both magnitudes are 1, and 2·1 + 1·1 = 3
               // meets each target.
               double dDen = MathUtils.Determinant2x2(k11, k12, k21, k22);

               // If dDen is 0, for example when both constraints share anchor and direction so
               // that the two rows match, these divisions give infinity or NaN.
               double mag1 = mag1Num / dDen;
               double mag2 = mag2Num / dDen;

               // Apply impulses.
               constraint1.Impulse = (float)mag1 * nativeDynamics.GetVector(constraint1.LocalDirection);
               constraint2.Impulse = (float)mag2 * nativeDynamics.GetVector(constraint2.LocalDirection);

               // The solved copies are marked spent before being stored, so they are not solved
               // again on their own.
               constraint1.IsUsable = false;
               constraint2.IsUsable = false;

               _constraint1 = constraint1;
               _constraint2 = constraint2;

               // Applied only after both magnitudes are known; the coupling terms already count
               // each impulse's effect on the other anchor, so the pair is meant to meet both
               // targets together.
               nativeDynamics.AddImpulseAtAnchor(constraint1.Impulse, nativeDynamics.GetVector(constraint1.LocalAnchor), out anchorOffset, 0f, 0f);
               nativeDynamics.AddImpulseAtAnchor(constraint2.Impulse, nativeDynamics.GetVector(constraint2.LocalAnchor), out anchorOffset, 0f, 0f);
            }
            else if(usableConstraintNb == 3) {
               // Same scheme as with two constraints, extended to a 3 by 3 system.
               double localVelocity1 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint1.LocalAnchor), constraint1.LocalDirection);
               double localVelocity2 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint2.LocalAnchor), constraint2.LocalDirection);
               double localVelocity3 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint3.LocalAnchor), constraint3.LocalDirection);

               float3 impulse1 = constraint1.LocalDirection;
               float3 impulse2 = constraint2.LocalDirection;
               float3 impulse3 = constraint3.LocalDirection;

               // Nine responses, one per pair of pushing and constrained anchor; a constraint's
               // own response is on the diagonal.
               double k11 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k12 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k13 = math.dot(cp(in nativeDynamics, constraint3.LocalAnchor, impulse3, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k21 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k22 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k23 = math.dot(cp(in nativeDynamics, constraint3.LocalAnchor, impulse3, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k31 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint3.LocalAnchor), constraint3.LocalDirection);
               double k32 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint3.LocalAnchor), constraint3.LocalDirection);
               double k33 = math.dot(cp(in nativeDynamics, constraint3.LocalAnchor, impulse3, constraint3.LocalAnchor), constraint3.LocalDirection);


               // Each numerator replaces the column of the magnitude it gives: mag1Num column 1,
               // mag2Num column 2 and mag3Num column 3.
               double mag1Num = MathUtils.Determinant3x3(localVelocity1, k12, k13,
                                                      localVelocity2, k22, k23,
                                                      localVelocity3, k32, k33);

               double mag2Num = MathUtils.Determinant3x3(k11, localVelocity1, k13,
                                                         k21, localVelocity2, k23,
                                                         k31, localVelocity3, k33);

               double mag3Num = MathUtils.Determinant3x3(k11, k12, localVelocity1,
                                                         k21, k22, localVelocity2,
                                                         k31, k32, localVelocity3);

               // A zero determinant, for example from two identical constraints, turns all three
               // magnitudes into infinity or NaN.
               double dDen = MathUtils.Determinant3x3(k11, k12, k13,
                                                      k21, k22, k23,
                                                      k31, k32, k33);

               // Each magnitude divides its own numerator by the shared determinant; this is
               // Cramer's rule for the 3 by 3 system.
               double mag1 = mag1Num / dDen;
               double mag2 = mag2Num / dDen;
               double mag3 = mag3Num / dDen;

               // Apply impulses.
               constraint1.Impulse = (float)mag1 * nativeDynamics.GetVector(constraint1.LocalDirection);
               constraint2.Impulse = (float)mag2 * nativeDynamics.GetVector(constraint2.LocalDirection);
               constraint3.Impulse = (float)mag3 * nativeDynamics.GetVector(constraint3.LocalDirection);

               constraint1.IsUsable = false;
               constraint2.IsUsable = false;
               constraint3.IsUsable = false;

               _constraint1 = constraint1;
               _constraint2 = constraint2;
               _constraint3 = constraint3;

               // All three impulses go in after solving, so the velocities used to build the
               // matrix are the ones from before this step.
               nativeDynamics.AddImpulseAtAnchor(constraint1.Impulse, nativeDynamics.GetVector(constraint1.LocalAnchor), out anchorOffset, 0f, 0f);
               nativeDynamics.AddImpulseAtAnchor(constraint2.Impulse, nativeDynamics.GetVector(constraint2.LocalAnchor), out anchorOffset, 0f, 0f);
               nativeDynamics.AddImpulseAtAnchor(constraint3.Impulse, nativeDynamics.GetVector(constraint3.LocalAnchor), out anchorOffset, 0f, 0f);
            }
            else if(usableConstraintNb == 4) {
               // The four-constraint case follows the same steps with a 4 by 4 system.
               double localVelocity1 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint1.LocalAnchor), constraint1.LocalDirection);
               double localVelocity2 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint2.LocalAnchor), constraint2.LocalDirection);
               double localVelocity3 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint3.LocalAnchor), constraint3.LocalDirection);
               double localVelocity4 = -math.dot(nativeDynamics.GetLocalVelocityAtAnchor(constraint4.LocalAnchor), constraint4.LocalDirection);

               float3 impulse1 = constraint1.LocalDirection;
               float3 impulse2 = constraint2.LocalDirection;
               float3 impulse3 = constraint3.LocalDirection;
               float3 impulse4 = constraint4.LocalDirection;

               // Sixteen responses; row i uses constraint i's anchor and direction as the measured
               // side, column j uses constraint j as the source.
               double k11 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k12 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k13 = math.dot(cp(in nativeDynamics, constraint3.LocalAnchor, impulse3, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k14 = math.dot(cp(in nativeDynamics, constraint4.LocalAnchor, impulse4, constraint1.LocalAnchor), constraint1.LocalDirection);
               double k21 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k22 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k23 = math.dot(cp(in nativeDynamics, constraint3.LocalAnchor, impulse3, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k24 = math.dot(cp(in nativeDynamics, constraint4.LocalAnchor, impulse4, constraint2.LocalAnchor), constraint2.LocalDirection);
               double k31 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint3.LocalAnchor), constraint3.LocalDirection);
               double k32 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint3.LocalAnchor), constraint3.LocalDirection);
               double k33 = math.dot(cp(in nativeDynamics, constraint3.LocalAnchor, impulse3, constraint3.LocalAnchor), constraint3.LocalDirection);
               double k34 = math.dot(cp(in nativeDynamics, constraint4.LocalAnchor, impulse4, constraint3.LocalAnchor), constraint3.LocalDirection);
               double k41 = math.dot(cp(in nativeDynamics, constraint1.LocalAnchor, impulse1, constraint4.LocalAnchor), constraint4.LocalDirection);
               double k42 = math.dot(cp(in nativeDynamics, constraint2.LocalAnchor, impulse2, constraint4.LocalAnchor), constraint4.LocalDirection);
               double k43 = math.dot(cp(in nativeDynamics, constraint3.LocalAnchor, impulse3, constraint4.LocalAnchor), constraint4.LocalDirection);
               double k44 = math.dot(cp(in nativeDynamics, constraint4.LocalAnchor, impulse4, constraint4.LocalAnchor), constraint4.LocalDirection);

               // As in the smaller cases, the numerator named with index n replaces column n.
               double mag1Num = MathUtils.Determinant4x4(localVelocity1, k12, k13, k14,
                                                      localVelocity2, k22, k23, k24,
                                                      localVelocity3, k32, k33, k34,
                                                      localVelocity4, k42, k43, k44);

               double mag2Num = MathUtils.Determinant4x4(k11, localVelocity1, k13, k14,
                                                         k21, localVelocity2, k23, k24,
                                                         k31, localVelocity3, k33, k34,
                                                         k41, localVelocity4, k43, k44);

               double mag3Num = MathUtils.Determinant4x4(k11, k12, localVelocity1, k14,
                                                         k21, k22, localVelocity2, k24,
                                                         k31, k32, localVelocity3, k34,
                                                         k41, k42, localVelocity4, k44);

               double mag4Num = MathUtils.Determinant4x4(k11, k12, k13, localVelocity1,
                                                         k21, k22, k23, localVelocity2,
                                                         k31, k32, k33, localVelocity3,
                                                         k41, k42, k43, localVelocity4);

               // All four magnitudes share this determinant; if it is 0 they become infinity or
               // NaN.
               double dDen = MathUtils.Determinant4x4(k11, k12, k13, k14,
                                                      k21, k22, k23, k24,
                                                      k31, k32, k33, k34,
                                                      k41, k42, k43, k44);

               // Each numerator is paired with the magnitude of the column it replaced.
               double mag1 = mag1Num / dDen;
               double mag2 = mag2Num / dDen;
               double mag3 = mag3Num / dDen;
               double mag4 = mag4Num / dDen;

               // Apply impulses.
               constraint1.Impulse = (float)mag1 * nativeDynamics.GetVector(constraint1.LocalDirection);
               constraint2.Impulse = (float)mag2 * nativeDynamics.GetVector(constraint2.LocalDirection);
               constraint3.Impulse = (float)mag3 * nativeDynamics.GetVector(constraint3.LocalDirection);
               constraint4.Impulse = (float)mag4 * nativeDynamics.GetVector(constraint4.LocalDirection);

               constraint1.IsUsable = false;
               constraint2.IsUsable = false;
               constraint3.IsUsable = false;
               constraint4.IsUsable = false;

               // The solved copies are stored with IsUsable cleared, in the packed order
               // GetUsableConstraints produced.
               _constraint1 = constraint1;
               _constraint2 = constraint2;
               _constraint3 = constraint3;
               _constraint4 = constraint4;

               // Impulses are applied in constraint order, after every magnitude is known.
               nativeDynamics.AddImpulseAtAnchor(constraint1.Impulse, nativeDynamics.GetVector(constraint1.LocalAnchor), out anchorOffset, 0f, 0f);
               nativeDynamics.AddImpulseAtAnchor(constraint2.Impulse, nativeDynamics.GetVector(constraint2.LocalAnchor), out anchorOffset, 0f, 0f);
               nativeDynamics.AddImpulseAtAnchor(constraint3.Impulse, nativeDynamics.GetVector(constraint3.LocalAnchor), out anchorOffset, 0f, 0f);
               nativeDynamics.AddImpulseAtAnchor(constraint4.Impulse, nativeDynamics.GetVector(constraint4.LocalAnchor), out anchorOffset, 0f, 0f);
            }
         }
      }

      #region Privates
      #region Constraints Getter
      /// <summary>
      /// Returns 1 with slot 1 when it is usable, otherwise 0 with a default constraint.
      /// </summary>
      int GetUsableConstraints(out NativeSuspensionConstraint constraint) {
         if(_constraint1.IsUsable) {
            constraint = _constraint1;
            return 1;
         }

         constraint = new NativeSuspensionConstraint();
         return 0;
      }

      /// <summary>
      /// Packs usable slots to the front: if only slot 2 is usable it lands in constraint1 and the
      /// count is 1, and unfilled outputs stay default.
      /// </summary>
      int GetUsableConstraints(out NativeSuspensionConstraint constraint1, out NativeSuspensionConstraint constraint2) {
         int usableConstraintNb = 0;
         constraint1 = new NativeSuspensionConstraint();
         constraint2 = new NativeSuspensionConstraint();

         if(_constraint1.IsUsable) {
            constraint1 = _constraint1;
            usableConstraintNb++;
         }
         if(_constraint2.IsUsable) {
            // The current count tells which output is next free, which keeps slot order among the
            // usable ones.
            if(usableConstraintNb == 0) {
               constraint1 = _constraint2;
            }
            else {
               constraint2 = _constraint2;
            }

            usableConstraintNb++;
         }

         return usableConstraintNb;
      }

      /// <summary>
      /// Same packing over three slots: slots 1 and 3 usable give constraint1 from slot 1,
      /// constraint2 from slot 3 and a count of 2.
      /// </summary>
      int GetUsableConstraints(out NativeSuspensionConstraint constraint1, out NativeSuspensionConstraint constraint2,
                               out NativeSuspensionConstraint constraint3) {
         int usableConstraintNb = 0;
         constraint1 = new NativeSuspensionConstraint();
         constraint2 = new NativeSuspensionConstraint();
         constraint3 = new NativeSuspensionConstraint();

         if(_constraint1.IsUsable) {
            constraint1 = _constraint1;
            usableConstraintNb++;
         }
         if(_constraint2.IsUsable) {
            if(usableConstraintNb == 0) {
               constraint1 = _constraint2;
            }
            else {
               constraint2 = _constraint2;
            }

            usableConstraintNb++;
         }

         // Slot 3 goes to the first output not yet taken, chosen by how many earlier slots were
         // usable.
         if(_constraint3.IsUsable) {
            if(usableConstraintNb == 0) {
               constraint1 = _constraint3;
            }
            else if(usableConstraintNb == 1) {
               constraint2 = _constraint3;
            }
            else {
               constraint3 = _constraint3;
            }

            usableConstraintNb++;
         }

         return usableConstraintNb;
      }

      /// <summary>
      /// Same packing over four slots; the count returned can be 0 to 4 and picks the Simulate
      /// branch.
      /// </summary>
      int GetUsableConstraints(out NativeSuspensionConstraint constraint1, out NativeSuspensionConstraint constraint2,
                               out NativeSuspensionConstraint constraint3, out NativeSuspensionConstraint constraint4) {
         int usableConstraintNb = 0;
         constraint1 = new NativeSuspensionConstraint();
         constraint2 = new NativeSuspensionConstraint();
         constraint3 = new NativeSuspensionConstraint();
         constraint4 = new NativeSuspensionConstraint();

         if(_constraint1.IsUsable) {
            constraint1 = _constraint1;
            usableConstraintNb++;
         }
         if(_constraint2.IsUsable) {
            if(usableConstraintNb == 0) {
               constraint1 = _constraint2;
            }
            else {
               constraint2 = _constraint2;
            }

            usableConstraintNb++;
         }

         if(_constraint3.IsUsable) {
            if(usableConstraintNb == 0) {
               constraint1 = _constraint3;
            }
            else if(usableConstraintNb == 1) {
               constraint2 = _constraint3;
            }
            else {
               constraint3 = _constraint3;
            }

            usableConstraintNb++;
         }

         // Slot 4 lands in output 1 to 4 depending on how many of slots 1 to 3 were usable.
         if(_constraint4.IsUsable) {
            if(usableConstraintNb == 0) {
               constraint1 = _constraint4;
            }
            else if(usableConstraintNb == 1) {
               constraint2 = _constraint4;
            }
            else if(usableConstraintNb == 2) {
               constraint3 = _constraint4;
            }
            else {
               constraint4 = _constraint4;
            }

            usableConstraintNb++;
         }

         return usableConstraintNb;
      }
      #endregion
      #endregion

      #region Public Methods
      /// <summary>
      /// Index 0 to 2 reads slots 1 to 3; any other index, including negative ones or ones above 3,
      /// reads slot 4.
      /// </summary>
      public bool GetIsUsable(int index) {
         if(index == 0) {
            return _constraint1.IsUsable;
         }
         if(index == 1) {
            return _constraint2.IsUsable;
         }
         if(index == 2) {
            return _constraint3.IsUsable;
         }
         return _constraint4.IsUsable;
      }

      /// <summary>
      /// Uses the same index mapping as GetIsUsable; only IsUsable changes, while the anchor,
      /// direction and stored impulse stay as they were.
      /// </summary>
      public void SetIsUsable(int index, bool isApplied) {
         if(index == 0) {
            NativeSuspensionConstraint suspensionConstraint = _constraint1;
            suspensionConstraint.IsUsable = isApplied;
            _constraint1 = suspensionConstraint;
            return;
         }
         if(index == 1) {
            NativeSuspensionConstraint suspensionConstraint = _constraint2;
            suspensionConstraint.IsUsable = isApplied;
            _constraint2 = suspensionConstraint;
            return;
         }
         if(index == 2) {
            NativeSuspensionConstraint suspensionConstraint = _constraint3;
            suspensionConstraint.IsUsable = isApplied;
            _constraint3 = suspensionConstraint;
            return;
         }

         NativeSuspensionConstraint constraint = _constraint4;
         constraint.IsUsable = isApplied;
         _constraint4 = constraint;
      }
      #endregion

      /// <summary>
      /// Gives the velocity change at localImpulseAnchorOut caused by an impulse localImpulseIn
      /// applied at localImpulseAnchorIn. Simulate dots it with a direction to get each matrix
      /// entry.
      /// </summary>
      internal static float3 cp(in NativeVehicleDynamics selectedNativeDynamics, float3 localImpulseAnchorIn, float3 localImpulseIn,
                                float3 localImpulseAnchorOut) {
         // The anchor-in cross impulse is divided by the anchor's squared length: anchor (0,0,2)
         // with impulse (1,0,0) gives (0,2,0)/4 = (0,0.5,0); an anchor at the origin divides by 0
         // and gives infinity or NaN.
         float3 localAngularImpulse = math.cross(localImpulseAnchorIn, localImpulseIn) / math.lengthsq(localImpulseAnchorIn);
         float3 linearVelocityOffset, velocityOffset;

         // Compute offsets.
         NativeVehicleDynamics dynamics = selectedNativeDynamics;
         float3 angularVelocityOffset = dynamics.GetLocalAngularVelocityOffset(localAngularImpulse);
         dynamics = selectedNativeDynamics;
         linearVelocityOffset = dynamics.GetVelocityOffset(localImpulseIn);
         // The angular offset turns into linear velocity at the output anchor as angular offset
         // cross anchor.
         velocityOffset = math.cross(angularVelocityOffset, localImpulseAnchorOut);

         // The total offset is the linear part plus the rotational part at the output anchor.
         return (linearVelocityOffset + velocityOffset);
      }
   }
}
