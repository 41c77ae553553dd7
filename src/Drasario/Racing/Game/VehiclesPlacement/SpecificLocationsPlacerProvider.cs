namespace Drasario.Racing.Game.VehiclesPlacement
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Serialization;
    using UnityEngine;

    /// <summary>
    /// Stores a fixed start pose per rank. The list is indexed directly by rank, so it must hold at
    /// least one entry per ranked racer.
    /// </summary>
    [Serializable, UseVisualElements]
    public sealed class SpecificLocationsPlacerProvider : IRaceVehiclesPlacerProvider
    {
        [DtdSerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutsOnItems)]
        List<SpecificLocation> _raceStartLocations = new List<SpecificLocation>();

        #region Methods

        /// <summary>
        /// Always true, so placed vehicles are positioned by their front point rather than their
        /// centre.
        /// </summary>
        public bool FrontPosition => true;

        /// <summary>
        /// This method is called to create the placer.
        /// </summary>
        /// <returns>
        /// Returns the created placer.
        /// </returns>
        public IRaceVehiclesPlacer CreatePlacer()
        {
            return new SpecificLocationsPlacer(this);
        }

        /// <summary>
        /// This method allows a placer to get the start location of a vehicle out of a rank
        /// </summary>
        /// <param name="rank">vehicle rank</param>
        /// <param name="racerStartEulerAngles">The eular angles associated to the start location</param>
        /// <returns>The start location</returns>
        public Vector3 GetStartLocation(int rank, out Vector3 racerStartEulerAngles)
        {
            // Throws ArgumentOutOfRangeException when rank is negative or not below the number of
            // configured locations.
            racerStartEulerAngles = _raceStartLocations[rank].EulerAngles;
            return _raceStartLocations[rank].Position;
        }

        #endregion //METHODS

    }
}
