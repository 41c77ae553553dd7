/*
 * Builds and queries the placement grid of the performance shop. `_Generate` creates a "Grid" root
 * under the shop, then builds one `GridCell` per cell profile, with the outer list indexed by x
 * and the inner list by z. It then computes the grid bounds and the bounding box of purchased
 * cells, and raises `Generated`. Later calls mark cells purchased, test building and extension
 * footprints under four rotations, and convert screen or world points to cell coordinates. Every
 * query needs `_Generate` to have run first, since the root, the settings and the cell lists are
 * all set there. `GridCell` owns a logic object and, on anchor cells only, a Graphics child styled
 * from a floor description in the structure catalog.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.RacingLine;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{

#region Grid

    /// <summary>
    /// Serializable so the owning component can keep the cell size, prefabs and graphics expansion
    /// factors in the inspector; all other state is runtime data rebuilt by `_Generate`.
    /// </summary>
    [Serializable]
    public class Grid
    {
        #region SerializeFields

        /// <summary>
        /// World units per cell along local X and Z. Cell positions, corners and world-to-cell
        /// conversion all scale by it; with 3, cell (2,1) is centred at local (7.5, 0, 4.5).
        /// </summary>
        [SerializeField]
        private float _gridCellSize = 3f;
        [SerializeField]
        private GameObject _gridCellLogicPrefab = null;
        /// <summary>
        /// Instantiated by a cell only when the cell's indices are multiples of the expand factors,
        /// so one graphic can cover a block of cells.
        /// </summary>
        [SerializeField]
        private GameObject _gridCellGraphicPrefab = null;
        /// <summary>
        /// With 2, only cells with even x get a graphic; 1 gives every column one. It is used as a
        /// modulo divisor, so it must be at least 1.
        /// </summary>
        [SerializeField]
        private int _gridCellGraphicsExpandX = 1;
        [SerializeField]
        private int _gridCellGraphicsExpandZ = 1;

        #endregion


        #region Properties

        public float CellSize
        {
            get
            {
                return _gridCellSize;
            }
            set
            {
                this._gridCellSize = value;
            }
        }

        public GameObject CellLogicPrefab
        {
            get
            {
                return _gridCellLogicPrefab;
            }
            set
            {
                this._gridCellLogicPrefab = value;
            }
        }
        public GameObject CellGraphicPrefab
        {
            get
            {
                return _gridCellGraphicPrefab;
            }
            set
            {
                this._gridCellGraphicPrefab = value;
            }
        }

        public int CellGraphicsExpandX
        {
            get
            {
                return _gridCellGraphicsExpandX;
            }
            set
            {
                this._gridCellGraphicsExpandX = value;
            }
        }

        public int CellGraphicsExpandZ
        {
            get
            {
                return _gridCellGraphicsExpandZ;
            }
            set
            {
                this._gridCellGraphicsExpandZ = value;
            }
        }

        /// <summary>
        /// Valid only after `_Generate` has set `_self`; the cells parent themselves to this
        /// transform.
        /// </summary>
        [HideInInspector]
        public Transform Transform
        {
            get { return this._self.transform; }
        }

        /// <summary>
        /// Horizontal plane through the grid origin, set in `_Generate` and used to pick cells from
        /// screen points.
        /// </summary>
        [HideInInspector]
        public Plane Plane
        {
            get { return this._gridPlane; }
        }

        [HideInInspector]
        public int XMin
        {
            get { return 0; }
        }

        /// <summary>
        /// Exclusive upper bound on x, read from the settings rather than from the cell lists;
        /// `DoesCellExists` tests against it.
        /// </summary>
        [HideInInspector]
        public int XMax
        {
            get { return this._settings.GridSizeX; }
        }

        [HideInInspector]
        public int ZMin
        {
            get { return 0; }
        }

        [HideInInspector]
        public int ZMax
        {
            get { return this._settings.GridSizeZ; }
        }

        /// <summary>
        /// World-space corners of the whole grid, at local (0,0,0) and (XMax·CellSize, 0,
        /// ZMax·CellSize), transformed each time so they follow the grid root.
        /// </summary>
        [HideInInspector]
        public Vector3 MinCorner
        {
            get { return this._self.transform.TransformPoint(this._minCornerLocal); }
        }

        [HideInInspector]
        public Vector3 MaxCorner
        {
            get { return this._self.transform.TransformPoint(this._maxCornerLocal); }
        }

        /// <summary>
        /// Bounding box of purchased cells, cached in local space by `_ComputeCurrentCorners` and
        /// converted to world space on read.
        /// </summary>
        [HideInInspector]
        public Vector3 PurchasedMinCorner
        {
            get { return this._self.transform.TransformPoint(this._purchasedMinCornerLocal); }
        }

        [HideInInspector]
        public Vector3 PurchasedMaxCorner
        {
            get { return this._self.transform.TransformPoint(this._purchasedMaxCornerLocal); }
        }

        [HideInInspector]
        public Vector3 PurchasedCenter
        {
            get { return this._self.transform.TransformPoint(this._purchasedCenterLocal); }
        }
        [HideInInspector]
        protected PerformanceShopGameMode PerformanceShop
        {
            get { return this._performanceShop; }
        }

        #endregion


        #region Non-Serialized Fields

        private GameObject _self;
        private Plane _gridPlane;
        /// <summary>
        /// Outer index is x and inner index is z, matching `Cell(x, z)`.
        /// </summary>
        private List<List<GridCell>> _gridCells;
        /// <summary>
        /// Distinct GameObjects that carry a MeshFilter anywhere under a cell, gathered while the
        /// cells are built.
        /// </summary>
        private List<GameObject> _gridCellsGameObject;
        private PerformanceShopGameMode _performanceShop;
        private PerformanceShopSettings _settings;

        /// <summary>
        /// Backing delegates for the three public events; each stays null until something
        /// subscribes, so every raise site checks for null first.
        /// </summary>
        private GridEvent _generationEvent;
        private GridEvent _cornerUpdatedEvent;
        private GridEvent _cellsPurchasedEvent;

        /// <summary>
        /// Local-space points relative to the grid root; the public corner properties transform
        /// them to world space.
        /// </summary>
        private Vector3 _minCornerLocal = Vector3.zero;
        private Vector3 _maxCornerLocal = Vector3.zero;

        private Vector3 _purchasedMinCornerLocal = Vector3.zero;
        private Vector3 _purchasedMaxCornerLocal = Vector3.zero;
        private Vector3 _purchasedCenterLocal = Vector3.zero;

        #endregion



        #region Event

        /// <summary>
        /// Explicit accessors over private delegate fields, so the class can null-check and invoke
        /// the delegates directly.
        /// </summary>
        [HideInInspector]
        public event GridEvent Generated
        {
            add { this._generationEvent += value; }
            remove { this._generationEvent -= value; }
        }
        [HideInInspector]
        public event GridEvent CornerUpdated
        {
              add { this._cornerUpdatedEvent += value; }
              remove { this._cornerUpdatedEvent -= value; }
        }
        [HideInInspector]
		public event GridEvent CellsPurchased
        {
            add { this._cellsPurchasedEvent += value; }
            remove { this._cellsPurchasedEvent -= value; }
        }

        #endregion

        #region Fields

        [HideInInspector]
        public List<List<GridCell>> GridCells
        {
            get
            {
                return this._gridCells;
            }

            set
            {
                this._gridCells = value;
            }
        }

        [HideInInspector]
        public GameObject Self
        {
            get
            {
                return this._self;
            }

            set
            {
                this._self = value;
            }
        }

        [HideInInspector]
        public List<GameObject> GridCellsGameObject
        {
            get
            {
                return this._gridCellsGameObject;
            }

            set
            {
                this._gridCellsGameObject = value;
            }
        }

        #endregion



        /// <summary>
        /// Unchecked access: coordinates outside the lists throw from `List`.
        /// `GetCellFromLocalPositionAndOrientation` and `GetCellAtPosition` check bounds first.
        /// </summary>
        public GridCell Cell(int x, int z)
        {
            return this._gridCells[x][z];
        }

        /// <summary>
        /// Steps run in a required order. The settings must be assigned before `ApplyFromProfile`,
        /// because the bounds it uses for corners come from them. The root must exist before any
        /// cell, because `GridCell` parents itself to `Grid.Transform`. The plane is set last so it
        /// passes through the final origin, and `Generated` fires once everything is built.
        /// </summary>
        public void _Generate(PerformanceShopGameMode perfShop, PerformanceShopGridSettings gridSettings)
        {
            if (this._self != null)
            {
                // A second generation replaces the previous root; `Object.Destroy` is deferred to
                // the end of the frame and takes the old cell children with it.
                UnityEngine.Object.Destroy(this._self);
                this._self = null;
            }

            this._performanceShop = perfShop;
            this._settings = gridSettings.PerformanceShopSettings;
            this._self = new GameObject("Grid");
            // `false` keeps the root's local pose, so it starts at the shop's position before
            // `GridOrigin` is added as a world-space offset.
            this._self.transform.SetParent(this.PerformanceShop.transform, false);
            this._self.transform.position += this._settings.GridOrigin;



            this.ApplyFromProfile(gridSettings);

            // The normal is world up, not the root's own up axis, so picking assumes a level grid.
            this._gridPlane.SetNormalAndPosition(Vector3.up, this._self.transform.position);

            if (this._generationEvent != null)
            {
                this._generationEvent(this);
            }
        }

        /// <summary>
        /// Drops references only. Neither this method nor `GridCell.Destroy` destroys any
        /// GameObject, and `_gridCells` must already exist.
        /// </summary>
        public void _Destroy()
        {
            this._self = null;

            for (int i = 0; i < this._gridCells.Count; i++)
            {
                for (int j = 0; j < this._gridCells[i].Count; j++)
                {
                    this._gridCells[i][j].Destroy();
                }
            }

            this._gridCells.Clear();
            this._gridCellsGameObject.Clear();

           this._performanceShop = null;
            this._settings = null;
        }

        /// <summary>
        /// Marks the cells from x = xMin to xMin+xSize−1 and z = zMin to zMin+zSize−1 as purchased.
        /// For example, (2,3,2,1) covers cells (2,3) and (3,3). `Cell` is unchecked, so the
        /// rectangle must lie inside the grid. Corners are then recomputed, which raises
        /// `CornerUpdated`, and `CellsPurchased` fires afterwards.
        /// </summary>
        public void PurchaseCells(int xMin, int zMin, int xSize, int zSize)
        {
            var findThemeDescription = Drasario.Core.FileSystem.DatabaseManager.Instance.GetCatalog<StructureCatalog>().FindThemeDescription(this.PerformanceShop.PerformanceShopSaveData.ThemeUId);
            var floorDescription = findThemeDescription.FloorDescription;
           
			//Make sure to not have missing materials when initializing an opened shop 
            if (floorDescription == null)
            {
                // The fallback reads the floor under the previously purchased centre, because
                // `_ComputeCurrentCorners` has not yet run for this purchase.
                floorDescription = GetCellAtPosition(PurchasedCenter).ProfileFloor;
            }
            
            for (int i = xMin; i < xMin + xSize; i++)
            {
                for (int j = zMin; j < (zMin + zSize); j++)
                {
                    var cell = Cell(i, j);
                    // Setting `ProfilePurchased` to true activates the cell object; the floor
                    // setter rebuilds graphics only when the floor's unique id differs.
                    cell.ProfilePurchased = true;
                    cell.ProfileFloor = floorDescription;
                }
            }

            this._ComputeCurrentCorners();
            if (this._cellsPurchasedEvent != null)
            {
                this._cellsPurchasedEvent(this);
            }
        }

        /// <summary>
        /// Every footprint cell must exist and be purchased; occupancy is not checked, unlike
        /// `IsLocationBuildable`.
        /// </summary>
        public bool IsLocationUsable(int x, int z, BuildingOrientation orientation, IBuilding askingBuilding)
        {
            var sizeX = askingBuilding.ProfileBlueprint.SizeX;
            var sizeZ = askingBuilding.ProfileBlueprint.SizeZ;
            for (var i = 0; i < sizeX; ++i)
            {
                for (int j = 0; j < sizeZ; ++j)
                {
                    GridCell cell = GetCellFromLocalPositionAndOrientation(x, z, i, j, orientation);
                    if (cell == null ||
                        !IsCellUsable(cell))
                    {
                        return false;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Tries Normal, then CW_90, CW_180 and CW_270, stopping at the first success. On total
        /// failure the out value comes from the CW_270 attempt, (0, 0, CW_270).
        /// </summary>
        public bool IsBuildingBuildableSomeWhere(BuildingBlueprint buildingBlueprint, out Vector3 cellPositionAndOrientation, IBuilding askingBuilding = null)
        {
            return IsBuildingBuildableSomeWhere(BuildingOrientation.Normal, buildingBlueprint, out cellPositionAndOrientation, askingBuilding) ||
                   IsBuildingBuildableSomeWhere(BuildingOrientation.CW_90, buildingBlueprint, out cellPositionAndOrientation, askingBuilding) ||
                   IsBuildingBuildableSomeWhere(BuildingOrientation.CW_180, buildingBlueprint, out cellPositionAndOrientation, askingBuilding) ||
                   IsBuildingBuildableSomeWhere(BuildingOrientation.CW_270, buildingBlueprint, out cellPositionAndOrientation, askingBuilding);
        }
		
		/// <summary>
		/// Scans x from high to low and, within each x, z from high to low, returning the first
		/// buildable pivot. The out vector packs x, z and the orientation cast to float into its x,
		/// y and z components. An empty grid returns false at once. The margin enlarges the
		/// footprint only toward positive local axes.
		/// </summary>
		public bool IsBuildingBuildableSomeWhere(BuildingOrientation orientation, BuildingBlueprint buildingBlueprint, out Vector3 cellPositionAndOrientation, IBuilding askingBuilding = null, int margin = 0)
        {
            var gridCellsCountX = this._gridCells.Count;
            if (gridCellsCountX <= 0)
            {
                cellPositionAndOrientation = new Vector3(0, 0, (float)orientation);
                return false;
            }
            var gridCellCountZ = this._gridCells[0].Count;
            for (var x = gridCellsCountX - 1; x >= 0; --x)
            {
                for (var z = gridCellCountZ - 1; z >= 0; --z)
                {
                    if (IsLocationBuildable(x, z, orientation, buildingBlueprint, askingBuilding, margin))
                    {
                        cellPositionAndOrientation = new Vector3(x, z, (float)orientation);
                        return true;
                    }
                }
            }
            cellPositionAndOrientation = new Vector3(0, 0, (float)orientation);
            return false;
        }

        /// <summary>
        /// Visits every cellPrecision-th coordinate from the top down and asks the building whether
        /// it can be built there. It keeps the cell centre with the smallest squared distance to
        /// the point of interest. The strict comparison keeps the first of equal candidates, which
        /// is the one with higher coordinates. cellPrecision must be positive for the loops to
        /// terminate.
        /// </summary>
        public bool FindSuitableLocationForBuilding(Vector3 actualPOI, BuildingOrientation orientation, IBuilding building, out Vector3 bestSuitableWorldPosition, int cellPrecision = 1)
        {
            bestSuitableWorldPosition = actualPOI;
            float bestDistance = float.PositiveInfinity;

            var numCell = this._gridCells.Count;
            if (numCell > 0)
            {
                var cellCount = this._gridCells[0].Count;
                for (int x = numCell; x >= 0; x -= cellPrecision)
                {
                    for (int z = cellCount; z >= 0; z -= cellPrecision)
                    {
                        if (building.CanConstructOnGridCoords(x, z, orientation))
                        {
                            var cellCenter = this.GetCellCenterPosition(x, z);
                            var distance = cellCenter.SqrDistance(actualPOI);
                            if (distance < bestDistance)
                            {
                                bestDistance = distance;
                                bestSuitableWorldPosition = cellCenter;
                            }
                        }
                    }
                }
            }
            // True only if some candidate was found; otherwise the out value is still `actualPOI`.
            return bestDistance != float.PositiveInfinity;
        }

        /// <summary>
        /// The margin grows both footprint sides: a 2×3 blueprint with margin 1 checks a 3×4 block.
        /// A cell held by askingBuilding counts as free, so a building can be re-placed over its
        /// own footprint.
        /// </summary>
        public bool IsLocationBuildable(int x, int z, BuildingOrientation orientation, BuildingBlueprint buildingBlueprint, IBuilding askingBuilding = null, int margin = 0)
        {
            var sizeX = buildingBlueprint.SizeX + margin;
            var sizeZ = buildingBlueprint.SizeZ + margin;
            for (int i = 0; i < sizeX; ++i)
            {
                for (int j = 0; j < sizeZ; ++j)
                {
                    GridCell cell = GetCellFromLocalPositionAndOrientation(x, z, i, j, orientation);
                    if (cell == null ||
                        !IsCellBuildable(cell, askingBuilding))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        
        public bool IsLocationBuildable(int x, int z, BuildingOrientation orientation, IBuilding askingBuilding)
        {
            return IsLocationBuildable(x, z, orientation, askingBuilding.ProfileBlueprint, askingBuilding);
        }

        /// <summary>
        /// Runs two passes. First, every footprint cell must exist, be unpurchased and be
        /// unoccupied, so an extension only grows into unbought space. Second, it walks the cells
        /// just outside the four sides at local −1 and at size, excluding diagonal corners. It
        /// succeeds on the first purchased neighbour; for a 2×1 extension it checks (−1,0), (2,0),
        /// (0,−1), (0,1), (1,−1) and (1,1).
        /// </summary>
        public bool IsLocationOpenForExtension(int x, int z, BuildingOrientation orientation, BuildingExtension askingExtension)
        {
            var sizeX = askingExtension.ProfileBlueprint.SizeX;
            var sizeZ = askingExtension.ProfileBlueprint.SizeZ;
            for (var i = 0; i < sizeX; ++i)
            {
                for (var j = 0; j < sizeZ; ++j)
                {
                    var cell = GetCellFromLocalPositionAndOrientation(x, z, i, j, orientation);
                    if (cell == null ||
                        IsCellUsable(cell) ||
                        cell.Occupant != null)
                    {
                        return false;
                    }
                }
            }

            for (int i = 0; i < Mathf.Max(sizeX, sizeZ); ++i)
            {
                if (i < sizeZ)
                {
                    GridCell cell = GetCellFromLocalPositionAndOrientation(x, z, -1, i, orientation);
                    if (cell != null && IsCellUsable(cell))
                    {
                        return true;
                    }
                    cell = GetCellFromLocalPositionAndOrientation(x, z, sizeX, i, orientation);
                    if (cell != null && IsCellUsable(cell))
                    {
                        return true;
                    }
                }
                if (i < sizeX)
                {
                    GridCell cell = GetCellFromLocalPositionAndOrientation(x, z, i, -1, orientation);
                    if (cell != null && IsCellUsable(cell))
                    {
                        return true;
                    }
                    cell = GetCellFromLocalPositionAndOrientation(x, z, i, sizeZ, orientation);
                    if (cell != null && IsCellUsable(cell))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rotates a footprint offset around the pivot. With pivot (5,5) under CW_90, local (1,0)
        /// maps to (5,4) and local (0,1) to (6,5). Targets outside the bounds give null, and an
        /// unlisted orientation leaves the pivot unchanged.
        /// </summary>
        public GridCell GetCellFromLocalPositionAndOrientation(int pivotX, int pivotZ, int localX, int localZ, BuildingOrientation orientation)
        {
            var targetX = pivotX;
            var targetZ = pivotZ;

            switch (orientation)
            {
                case BuildingOrientation.Normal: targetX += localX;
                    targetZ += localZ;
                    break;
                case BuildingOrientation.CW_90:
                    targetX += localZ;
                    targetZ -= localX;
                    break;
                case BuildingOrientation.CW_180:
                    targetX -= localX;
                    targetZ -= localZ;
                    break;
                case BuildingOrientation.CW_270:
                    targetX -= localZ;
                    targetZ += localX;
                    break;
            }
            
            if (DoesCellExists(targetX, targetZ))
            {
                return Cell(targetX, targetZ);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the point falls outside the bounds or the grid has no root.
        /// </summary>
        public GridCell GetCellAtPosition(Vector3 worldPosition)
        {
            int x, z;
            if (GetCoordinatesOnGrid(worldPosition, out x, out z))
            {
                return Cell(x, z);
            }

            return null;
        }

        public GridCell ScreenPointToCell(Vector2 positionOnScreen)
        {
            var worldPosition = ScreenPointToWorldPositionOnGrid(positionOnScreen);
            int x, z;
            if (GetCoordinatesOnGrid(worldPosition, out x, out z))
            {
                return Cell(x, z);
            }

            return null;
        }
        /// <summary>
        /// The result is whatever point the camera helper writes for the grid plane; there is no
        /// separate hit flag.
        /// </summary>
        public Vector3 ScreenPointToWorldPositionOnGrid(Vector2 positionOnScreen)
        {
            var targetPosition = Vector3.zero;
            PerformanceShop.CameraFreeRoam.Camera.ScreenPointToPlanePoint(positionOnScreen, this._gridPlane, out targetPosition);
            return targetPosition;
        }
        /// <summary>
        /// `Plane` is a struct, so the shared `_gridPlane` is unchanged. With an upward normal the
        /// plane satisfies y = −distance, so subtracting the altitude raises it: for a grid at y =
        /// 0 and altitude 2, the ray is projected at y = 2.
        /// </summary>
        public Vector3 ScreenPointToWorldPositionAboveGrid(Vector2 positionOnScreen, float altitude)
        {
            Vector3 targetPosition = Vector3.zero;
            var plane = this._gridPlane;
            plane.distance -= altitude;
            var ray = this.PerformanceShop.CameraFreeRoam.Camera.ScreenPointToRay(positionOnScreen);
            var rayIsValid = false;
            return plane.GetProjectedPoint(ray, out rayIsValid);
        }
        /// <summary>
        /// Converts the point to root-local space and floors by cell size. With CellSize 3 and
        /// local x 10.5, gridX is floor(3.5) = 3, and a precision of 2 snaps that down to
        /// 2·floor(3/2) = 2. The out values are written even when false is returned; local x −1
        /// gives −1.
        /// </summary>
        public bool GetCoordinatesOnGrid(Vector3 worldPosition, out int gridX, out int gridZ, int cellPrecision = 1)
        {
            if (this._self == null)
            {
                gridX = 0;
                gridZ = 0;
                return false;
            }

            var localPoint = this._self.transform.GetLocalPoint(worldPosition);
            if (cellPrecision != 1)
            {
                gridX = cellPrecision * Mathf.FloorToInt(Mathf.Floor(localPoint.x / this.CellSize) / cellPrecision);
                gridZ = cellPrecision * Mathf.FloorToInt(Mathf.Floor(localPoint.z / this.CellSize) / cellPrecision);
            }
            else
            {
                gridX = Mathf.FloorToInt(localPoint.x / this.CellSize);
                gridZ = Mathf.FloorToInt(localPoint.z / this.CellSize);
            }

            if (DoesCellExists(gridX, gridZ))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A point already on the grid comes back unchanged, not snapped. Otherwise the coordinates
        /// are clamped into range, so gridX 12 on a 10-wide grid becomes 9, and that edge cell's
        /// centre is returned.
        /// </summary>
        public Vector3 GetClosestPositionOnGrid(Vector3 worldPosition)
        {
            int gridX;
            int gridZ;
            if (GetCoordinatesOnGrid(worldPosition, out gridX, out gridZ))
                return worldPosition;

            gridX = Mathf.Clamp(gridX, XMin, XMax - 1);
            gridZ = Mathf.Clamp(gridZ, ZMin, ZMax - 1);

            return this.GetCellCenterPosition(gridX, gridZ);
            
        }

        /// <summary>
        /// For cell (2,1) with CellSize 3, the centre is local (7.5, 0, 4.5) transformed to world
        /// space.
        /// </summary>
        public Vector3 GetCellCenterPosition(int gridX, int gridZ)
        {
            return this._self.transform.TransformPoint((gridX + 0.5f) * this.CellSize, 0, (gridZ + 0.5f) * this.CellSize);
        }

        public Vector3 GetCellMinCornerPosition(int gridX, int gridZ)
        {
            return this._self.transform.TransformPoint(gridX * this.CellSize, 0, gridZ * this.CellSize);
        }

        public bool IsWorldPositionOnGrid(Vector3 worldPosition)
        {
            var cell = this.GetCellAtPosition(worldPosition);
            return cell != null;
        }

        /// <summary>
        /// On the grid and purchased; occupancy does not matter.
        /// </summary>
        public bool IsWorldPositionOnBoughtGrid(Vector3 worldPosition)
        {
            var cell = GetCellAtPosition(worldPosition);
            return cell != null && IsCellUsable(cell);
        }

        /// <summary>
        /// Calls the handler at once if the grid already exists, then subscribes, so late
        /// subscribers still see the current grid.
        /// </summary>
        public void AddGenerationEventDelegate(GridEvent gridGenerationEvent)
        {
            if (this._self != null)
            {
                gridGenerationEvent(this);
            }
            this.Generated += gridGenerationEvent;
        }

        public void AddCornerUpdatedEventDelegate(GridEvent cornerUpdatedEvent)
        {
            if (this._self != null)
            {
                cornerUpdatedEvent(this);
            }
            this.CornerUpdated += cornerUpdatedEvent;
        }

        #region Private API

        /// <summary>
        /// The row count comes from the profile list and the column count from its first row, so
        /// every row must be that long and the list must not be empty. Index i becomes the cell's
        /// x. The `true` argument includes inactive children, which matters because unpurchased
        /// cells are deactivated in `GridCell.ApplyFromProfile`. `Contains` keeps each mesh object
        /// listed once.
        /// </summary>
        private void ApplyFromProfile(PerformanceShopGridSettings currentGridProfile)
        {
            var rowList = currentGridProfile.CellProfiles;
            this._gridCells = new List<List<GridCell>>(rowList.Count);
            this._gridCellsGameObject = new List<GameObject>();

            var rowCount = rowList.Count;
            var colCount = rowList[0].CellProfiles.Count;
            for (int i = 0; i < rowCount; ++i)
            {
                this._gridCells.Add(new List<GridCell>(colCount));
                for (int j = 0; j < colCount; ++j)
                {
                    var cell = new GridCell(this, i, j);
                    cell.ApplyFromProfile(rowList[i].CellProfiles[j]);
                    this._gridCells[i].Add(cell);

                    MeshFilter[] meshFilters = cell.Self.GetComponentsInChildren<MeshFilter>(true);
                    for (int l = 0; l < meshFilters.Length; l++)
                    {
                        var meshFilter = meshFilters[l];
                        if (!GridCellsGameObject.Contains(meshFilter.gameObject))
                        {
                            GridCellsGameObject.Add(meshFilter.gameObject);
                        }

                    }
                }
            }

            // Runs only after every cell exists, because it scans all of them; it also raises
            // `CornerUpdated`.
            this._ComputeCurrentCorners();
        }

        /// <summary>
        /// The bounds are XMin/ZMin inclusive and XMax/ZMax exclusive, taken from the settings.
        /// </summary>
        private bool DoesCellExists(int x, int z)
        {
            if (x < XMin || x >= XMax ||
                z < ZMin || z >= ZMax)
                return false;

            return true;
        }

        private bool IsCellUsable(int x, int z)
        {
            return DoesCellExists(x, z) &&
                   IsCellUsable(Cell(x, z));
        }

        /// <summary>
        /// Usable means purchased; occupancy is tested separately in `IsCellBuildable`.
        /// </summary>
        private bool IsCellUsable(GridCell cell)
        {
            return cell.ProfilePurchased;
        }

        private bool IsCellBuildable(int x, int z, IBuilding askingBuilding)
        {
            return IsCellUsable(x, z) &&
                   IsCellBuildable(Cell(x, z), askingBuilding);
        }

        /// <summary>
        /// With a null askingBuilding only empty purchased cells pass; otherwise the building's own
        /// cells pass too.
        /// </summary>
        private bool IsCellBuildable(GridCell cell, IBuilding askingBuilding)
        {
            if (!IsCellUsable(cell))
                return false;
            
            var occupant = cell.Occupant;
            return occupant == null || occupant == askingBuilding;
            
        }

        /// <summary>
        /// The full-grid corners come from the bounds. The purchased box spans every cell that is
        /// purchased or occupied by a `BuildingExtension`. For example, cells (2,3) and (4,5) with
        /// CellSize 3 give min (6,0,9), max (15,0,18) and centre (10.5,0,13.5). The max side adds 1
        /// so the box covers the far cells completely.
        /// </summary>
        public void _ComputeCurrentCorners()
        {
            this._minCornerLocal.Set(this.XMin * this.CellSize, 0, this.ZMin * this.CellSize);
            this._maxCornerLocal.Set(this.XMax * this.CellSize, 0, this.ZMax * this.CellSize);

            // x and y track the minimum i and j, and z and w the maximum. If no cell qualifies
            // these sentinels survive, and the scaled values overflow to infinities once the cell
            // size exceeds 1.
            var purchasedCorners = new Vector4(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);

            for (var i = 0; i < this._gridCells.Count; ++i)
            {
                var row = this._gridCells[i];
                for (var j = 0; j < row.Count; ++j)
                {
                    if (row[j].ProfilePurchased || row[j].Occupant is BuildingExtension)
                    {
                        purchasedCorners.x = Mathf.Min(purchasedCorners.x, i);
                        purchasedCorners.y = Mathf.Min(purchasedCorners.y, j);
                        purchasedCorners.z = Mathf.Max(purchasedCorners.z, i);
                        purchasedCorners.w = Mathf.Max(purchasedCorners.w, j);
                    }
                }
            }
            this._purchasedMinCornerLocal.Set(purchasedCorners.x * this.CellSize, 0, purchasedCorners.y * this.CellSize);
            this._purchasedMaxCornerLocal.Set((purchasedCorners.z + 1) * this.CellSize, 0, (purchasedCorners.w + 1) * this.CellSize);
            this._purchasedCenterLocal = (this._purchasedMinCornerLocal + this._purchasedMaxCornerLocal) * .5f;

            if (this._cornerUpdatedEvent != null)
            {
                this._cornerUpdatedEvent(this);
            }
        }

        #endregion
    }
    #endregion

    #region GridCell
    /// <summary>
    /// One grid square. Its logic object sits at the cell centre under the grid root and stays
    /// active only while purchased, and an optional Graphics child renders the floor.
    /// </summary>
    public class GridCell
    {
        #region Fields

        private Grid _owner;
        private int _selfX;
        private int _selfZ;

        private GTSProfile.GTSGridCellProfile _currentProfile;

        /// <summary>
        /// Overrides the profile floor when graphics are instantiated; nothing in `GridCell` sets
        /// it.
        /// </summary>
        private FloorDescription _temporaryFloorDesc;

        private GameObject _self;
        private GameObject _graphics;
        /// <summary>
        /// Captured from the mesh the first time a floor is applied. Later floors therefore scale
        /// and offset the original UVs instead of compounding on each other.
        /// </summary>
        private Vector2[] _graphicsDefaultUVs;
        private IBuilding _occupant;
        #endregion


        #region Properties
        public Grid Grid
        {
            get
            {
                return _owner;
            }
            private set
            {
                this._owner = value;
            }
        }

        public IBuilding Occupant
        {
            get
            {
                return this._occupant;
            }
            set
            {
                this._occupant = value;
            }
        }

        public Transform Transform
        {
            get
            {
                return this._self.transform;
            }
        }
        public GameObject Self
        {
            get
            {
                return _self;
            }
        }

        public GameObject Graphics
        {
            get
            {
                return _graphics;
            }
        }

        public int x
        {
            get { return this._selfX; }
        }

        public int z
        {
            get { return this._selfZ; }
        }

        [HideInInspector]
        public GTSProfile.GTSGridCellProfile Profile
        {
            get
            {
                return this._currentProfile;
            }
        }
        
        /// <summary>
        /// The setter writes through to the profile and toggles the cell object only when the value
        /// actually changes.
        /// </summary>
        [HideInInspector]
        public bool ProfilePurchased
        {
            get { return this.Profile.Purchased; }
            set
            {
                if (value != this.Profile.Purchased)
                {
                    this.Profile.Purchased = value;
                    this._self.SetActive(value);
                }
            }
        }
        /// <summary>
        /// The getter resolves the profile's floor id through the structure catalog and returns
        /// null when the catalog or the id is missing. The setter reads `value.UniqueId`, so it
        /// needs a non-null description and does nothing for the same id.
        /// </summary>
        [HideInInspector]
        public FloorDescription ProfileFloor
        {
            get
            {
                StructureCatalog catalog = Drasario.Core.FileSystem.DatabaseManager.Instance.GetCatalog<StructureCatalog>();
                if (catalog != null)
                {
                    if (catalog.ContainsFloorDescription(this.Profile.DescriptionUID))
                    {
                        return Drasario.Core.FileSystem.DatabaseManager.Instance.GetCatalog<StructureCatalog>().FloorDescriptions[this.Profile.DescriptionUID];
                    }
                }

                return null;
            }
            set
            {
                if (value.UniqueId != this.Profile.DescriptionUID)
                {
                    this.Profile.DescriptionUID = value.UniqueId;
                    this.InitializeGraphicsFromDescription(value);
                }
            }
        }
        [HideInInspector]
        public Vector2[] GraphicsDefaultUVs
        {
            get
            {
                return this._graphicsDefaultUVs;
            }
        }
        [HideInInspector]
        public FloorDescription TemporaryFloorDesc
        {
            get
            {
                return this._temporaryFloorDesc;
            }

            set
            {
                this._temporaryFloorDesc = value;
            }
        }
        #endregion


        /// <summary>
        /// Needs the grid root and the logic prefab to exist already. It names the object by
        /// coordinates and centres it, so cell (1,2) with CellSize 3 lands at local (4.5, 0, 7.5).
        /// </summary>
        public GridCell(Grid ownerGrid, int selfX, int selfZ)
        {
            this.Grid = ownerGrid;

            this._selfX = selfX;
            this._selfZ = selfZ;

            this._self = UnityEngine.Object.Instantiate(this.Grid.CellLogicPrefab);
            this._self.name = "Cell " + "[" + selfX + ", " + selfZ + "]";
            this._self.transform.SetParent(this.Grid.Transform, false);
            var localPosition = new Vector3(selfX * this.Grid.CellSize + this.Grid.CellSize * .5f, 0, selfZ * this.Grid.CellSize + this.Grid.CellSize * .5f);
            this._self.transform.localPosition = localPosition;
        }

        /// <summary>
        /// Clears references only; the cell's GameObjects are not destroyed here.
        /// </summary>
        public void Destroy()
        {
            this._owner = null;
            this._currentProfile = default(GTSProfile.GTSGridCellProfile);
            this._temporaryFloorDesc = null;
            this._occupant = null;
            this._graphics = null;
            this._self = null;
        }

        /// <summary>
        /// Stores the profile and matches the object's active state to the purchase flag. Graphics
        /// are created only on anchor cells, where x and z are multiples of the expand factors;
        /// with factors 2,2 these are (0,0), (2,0), (0,2) and so on. Other cells keep `_graphics`
        /// null, so floor changes skip them.
        /// </summary>
        public void ApplyFromProfile(GTSProfile.GTSGridCellProfile gridCellProfile)
        {
            this._currentProfile = gridCellProfile;
            this._self.SetActive(gridCellProfile.Purchased);
            if ((this._selfX % this.Grid.CellGraphicsExpandX) == 0 && (this._selfZ % this.Grid.CellGraphicsExpandZ) == 0)
            {
                this.InstantiateGraphics();
            }
        }

        /// <summary>
        /// Does nothing without graphics, a matching material or an instanced material. Reading
        /// `MeshFilter.mesh` gives this cell its own mesh instance, so the UV and colour edits stay
        /// local. Each UV becomes default·UVFactor + UVOffset; a UV of (0.5,1) with factor 2 and
        /// offset (0.25,0) becomes (1.25,2).
        /// </summary>
        public void InitializeGraphicsFromDescription(FloorDescription description)
        {
            if (this._graphics != null)
            {
                var materialCatalog = Drasario.Core.FileSystem.DatabaseManager.Instance.GetCatalog<StructureCatalog>();
                var structureMaterial = materialCatalog.FindStructureMaterialByUID(description.MaterialKey);
                if (structureMaterial != null)
                {
                    if (structureMaterial.InstanciedMaterial != null)
                    {
                        MeshRenderer meshRenderer = this._graphics.GetComponent<MeshRenderer>();
                        if (meshRenderer != null)
                        {
                            meshRenderer.sharedMaterial = structureMaterial.InstanciedMaterial;

                        }

                        MeshFilter meshFilter = this._graphics.GetComponent<MeshFilter>();
                        if (meshFilter != null && meshFilter.mesh != null)
                        {
                            if (this._graphicsDefaultUVs == null)
                            {
                                this._graphicsDefaultUVs = meshFilter.mesh.uv;
                            }

                            var newUVs = new Vector2[this._graphicsDefaultUVs.Length];
                            this._graphicsDefaultUVs.CopyTo(newUVs, 0);

                            for (int i = 0; i < newUVs.Length; i++)
                            {
                                newUVs[i].x = newUVs[i].x * structureMaterial.UVFactor + description.UVOffset.x;
                                newUVs[i].y = newUVs[i].y * structureMaterial.UVFactor + description.UVOffset.y;
                            }
                            meshFilter.mesh.uv = newUVs;
                            // Meshes without vertex colours return an empty array, so the loop
                            // writes nothing.
                            var newColors = meshFilter.mesh.colors;
                            for (int i = 0; i < newColors.Length; ++i)
                            {
                                newColors[i].r = description.ReflectionRamp.x;
                                newColors[i].g = description.ReflectionRamp.y;
                                newColors[i].b = description.FresnelPow;
                                newColors[i].a = description.ReflectionBlur;
                            }
                            meshFilter.mesh.colors = newColors;
                        }
                    }
                }
            }
        }

        #region Private API
        /// <summary>
        /// `DestroyImmediate` removes the previous graphic before the new one is created, so the
        /// cell never holds two. A temporary floor, when set, wins over the profile floor.
        /// </summary>
        private void InstantiateGraphics()
        {
            if (this._graphics != null)
                UnityEngine.Object.DestroyImmediate(this._graphics);


            var currentFloorDescription = (this.TemporaryFloorDesc != null) ? this.TemporaryFloorDesc : this.ProfileFloor;
            this._graphics = UnityEngine.Object.Instantiate(this.Grid.CellGraphicPrefab);
            this._graphics.name = "Graphics";

            this._graphics.transform.SetParent(this._self.transform, false);

            if (currentFloorDescription != null)
            {
                this.InitializeGraphicsFromDescription(currentFloorDescription);
            }
        }
        #endregion

    }
    #endregion
    public static class PerformanceShopExtensions
    {
        public static bool IsDeployedInShop(this BuildingPhase phase)
        {
#pragma warning disable 618
            // Any phase other than disassembled counts as being in the shop.
            return phase != BuildingPhase.Disassembled;
#pragma warning restore 618
        }

        /// <summary>
        /// True while the building is upgrading, redeploying, or doing any of the vehicle work
        /// phases.
        /// </summary>
        public static bool HasWorkInProgress(this BuildingPhase phase)
        {
#pragma warning disable 618
            return phase.IsUnderConstruction() || phase.IsPimpingVehicle();
#pragma warning restore 618
        }

        /// <summary>
        /// Upgrading and ReDeploying are the only phases treated as construction.
        /// </summary>
        public static bool IsUnderConstruction(this BuildingPhase phase)
        {
#pragma warning disable 618
            return phase == BuildingPhase.Upgrading || phase == BuildingPhase.ReDeploying;
#pragma warning restore 618
        }

        /// <summary>
        /// Waiting_Worker counts as vehicle work, so a job queued for a worker is already in
        /// progress.
        /// </summary>
        public static bool IsPimpingVehicle(this BuildingPhase phase)
        {
#pragma warning disable 618
            return phase == BuildingPhase.Pimping_Vehicle || phase == BuildingPhase.Repair_Vehicle || phase == BuildingPhase.Waiting_Worker;
#pragma warning restore 618
        }

        /// <summary>
        /// Either completion event ends the under-construction state tested by
        /// `IsUnderConstruction`.
        /// </summary>
        public static bool IsConstructionOrDeploymentComplete(this BuildingEventType eventType)
        {
            return eventType == BuildingEventType.ConstructionComplete || eventType == BuildingEventType.RedeploymentComplete;
        }
    }
}
