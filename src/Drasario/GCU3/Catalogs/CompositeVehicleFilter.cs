/*
 * Combines child vehicle filters under one boolean operator, so a tree of filters can be judged as
 * a single filter. IsEligible has two overloads, one for a live VehicleActor and one for
 * GCU3VehicleSaveData. Both walk the same child list with the same operator rules and stop as soon
 * as the result is known. Accept does not visit the composite itself: it hands the visitor to each
 * child in list order, so the visitor only sees the leaf filters reached through nesting.
 */
using System;
using System.Collections.Generic;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public sealed class CompositeVehicleFilter : IVehicleFilter, IVehicleFilterVisitable
    {
        /// <summary>
        /// The operator is stored by the serializer. A value outside these three members reaches
        /// the default branch of IsEligible and throws InvalidOperationException.
        /// </summary>
        public enum Operator
        {
            AND,
            OR,
            /// <summary>
            /// XOR here means exactly one child matches, not an odd count: with three matching
            /// children the result is false.
            /// </summary>
            XOR,
        }

        /// <summary>
        /// Defaults to OR, which together with the empty list makes a new filter accept every
        /// vehicle.
        /// </summary>
        [DtdSerializeField]
        Operator _operator = Operator.OR;
        /// <summary>
        /// Children may themselves be composites, which allows nested expressions such as A AND (B
        /// OR C).
        /// </summary>
        [DtdSerializeField]
        List<IVehicleFilter> _filters = new List<IVehicleFilter>();

        //--------------------------------------------------------------------------------------------------------------
#region Properties
        //--------------------------------------------------------------------------------------------------------------

        public List<IVehicleFilter> Filters => _filters;
        /// <summary>
        /// The setter changes the operator for all later calls. Filters returns the live list, so
        /// adding to or removing from it also changes results.
        /// </summary>
        public Operator BooleanOperator { get => _operator; set => _operator = value; }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    
        //--------------------------------------------------------------------------------------------------------------
#region IVehicleFilterVisitor
        //--------------------------------------------------------------------------------------------------------------

        public void Accept(IVehicleFilterVisitor visitor)
        {
            // Children are visited in list order, and a nested composite forwards the visitor in
            // turn, so the traversal is depth first.
            foreach(IVehicleFilter vehicleFilter in _filters)
            {
                vehicleFilter.Accept(visitor);
            }
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    
        //--------------------------------------------------------------------------------------------------------------
#region IVehicleFilter
        //--------------------------------------------------------------------------------------------------------------

        public bool IsEligible(VehicleActor vehicleActor)
        {
            // Each case returns early, so children after the deciding one are not evaluated.
            switch (_operator)
            {
                default:
                    throw new InvalidOperationException($"Unsupported operator {_operator}");

                case Operator.AND:
                {
                    // With no children the loop does not run and the result is true, the same as
                    // the OR and XOR cases, which check for an empty list explicitly.
                    foreach (IVehicleFilter vehicleFilter in _filters)
                    {
                        if (!vehicleFilter.IsEligible(vehicleActor))
                            return false;
                    }

                    return true;
                }

                case Operator.OR:
                {
                    // Without this check an empty OR would fall through to false; here an empty
                    // composite accepts everything.
                    if (_filters.Count == 0)
                        return true;

                    foreach (IVehicleFilter vehicleFilter in _filters)
                    {
                        if (vehicleFilter.IsEligible(vehicleActor))
                            return true;
                    }

                    return false;
                }

                case Operator.XOR:
                {
                    if (_filters.Count == 0)
                        return true;

                    // Set by the first matching child; a second match returns false at once.
                    // Example: results false, true, true return false at the third child, while
                    // false, true, false return true.
                    bool eligible = false;

                    foreach (IVehicleFilter vehicleFilter in _filters)
                    {
                        if (vehicleFilter.IsEligible(vehicleActor))
                        {
                            if (eligible)
                                return false;

                            eligible = true;
                        }
                    }

                    // False here means no child matched.
                    return eligible;
                }
            }
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region IVehicleFilter GCU3
        //--------------------------------------------------------------------------------------------------------------

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            // Mirrors the VehicleActor overload case for case, reading save data instead. Any
            // change to the operator rules must be made in both overloads.
            switch (_operator)
            {
                default:
                    throw new InvalidOperationException($"Unsupported operator {_operator}");

                case Operator.AND:
                {
                    foreach (IVehicleFilter vehicleFilter in _filters)
                    {
                        if (!vehicleFilter.IsEligible(vehicleSaveData))
                            return false;
                    }

                    return true;
                }

                case Operator.OR:
                {
                    if (_filters.Count == 0)
                        return true;

                    foreach (IVehicleFilter vehicleFilter in _filters)
                    {
                        if (vehicleFilter.IsEligible(vehicleSaveData))
                            return true;
                    }

                    return false;
                }

                case Operator.XOR:
                {
                    if (_filters.Count == 0)
                        return true;

                    bool eligible = false;

                    foreach (IVehicleFilter vehicleFilter in _filters)
                    {
                        if (vehicleFilter.IsEligible(vehicleSaveData))
                        {
                            if (eligible)
                                return false;

                            eligible = true;
                        }
                    }

                    return eligible;
                }
            }
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    }
}
