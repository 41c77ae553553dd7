/*
 * Limits roaming targets to the box between a grid's minimum and maximum corners. It caches both
 * corners and refreshes them whenever the grid raises CornerUpdated. ChoseRoamingTargetLocation
 * draws each axis uniformly between the cached bounds. Dispose unsubscribes from the grid and
 * drops the reference to it.
 */
using System;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using Grid = Drasario.GCU3.Game.PerformanceShop.Grid;

namespace Drasario.GCU3.Game.Engineers.Zoning
{
    public sealed class GridZoningRestriction : IZoningRestriction, IDisposable
    {
        private Grid _grid;
        private Vector3 _gridMinCorner = Vector3.zero;
        private Vector3 _gridMaxCorner = Vector3.zero;

        public GridZoningRestriction(Grid grid)
        {
            _grid = grid;
            _grid.CornerUpdated += OnCornerUpdated;

            UpdateCorners(grid);
        }

        Vector3 IZoningRestriction.ChoseRoamingTargetLocation()
        {
            // If the corners were never read, both are zero, so the result is always the origin.
            // Equal bounds on an axis fix that coordinate.
            return new Vector3(
                UnityEngine.Random.Range(_gridMinCorner.x, _gridMaxCorner.x),
                UnityEngine.Random.Range(_gridMinCorner.y, _gridMaxCorner.y),
                UnityEngine.Random.Range(_gridMinCorner.z, _gridMaxCorner.z));
        }

        public void Dispose()
        {
            if (_grid != null)
            {
                _grid.CornerUpdated -= OnCornerUpdated;
                _grid = null;
            }
        }

        private void UpdateCorners(Grid grid)
        {
            // When the grid or its Self is null, the previously cached corners are kept.
            if (grid?.Self == null) return;
            _gridMinCorner = grid.MinCorner;
            _gridMaxCorner = grid.MaxCorner;
        }

        private void OnCornerUpdated(Grid grid)
        {
            UpdateCorners(grid);
        }
    }
}
