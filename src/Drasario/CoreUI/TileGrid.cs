/*
 * Packs tiles into rows or columns, called tile groups, along one axis. Each group is a generated
 * RectTransform under the grid transform. AddTile with a bool picks a group through one of two
 * FindTileSpace searches and then calls AddTile with an index. That call widens the grid bounds,
 * re-places existing tiles if the start moved earlier, resizes the grid, and then parents, sizes
 * and positions the new tile. Positions are the tile's start minus _gridStart, in units, times
 * DefaultTileAxisSize, so every placed tile depends on the shared _gridStart.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class TileGrid : MonoBehaviour
    {
        [SerializeField]
        RectTransform _gridTransform;
        [SerializeField]
        private float _defaultTileAxisSize;
        /// <summary>
        /// Chooses which axis start and length apply to. It is cast to int to index Vector2
        /// components, with Horizontal as 0 and Vertical as 1.
        /// </summary>
        [SerializeField]
        private RectTransform.Axis _gridAxis;

        /// <summary>
        /// Stays null until ResetGrid or one of the FindTileSpace methods creates it, and
        /// DestroyGrid sets it back to null when it holds groups.
        /// </summary>
        List<TileGroup> _tileGroups;

        /// <summary>
        /// These extreme sentinels let the first added tile's start and end become the bounds
        /// through Min and Max.
        /// </summary>
        float _gridStart = float.MaxValue;
        float _gridEnd = float.MinValue;

        public RectTransform GridTransform
        {
            get
            {
                return _gridTransform;
            }

            set
            {
                _gridTransform = value;
            }
        }

        public float DefaultTileAxisSize
        {
            get
            {
                return _defaultTileAxisSize;
            }

            set
            {
                _defaultTileAxisSize = value;
            }
        }

        public RectTransform.Axis GridAxis
        {
            get
            {
                return _gridAxis;
            }

            set
            {
                _gridAxis = value;
            }
        }

        public List<TileGroup> TileGroups
        {
            get
            {
                return _tileGroups;
            }

            set
            {
                _tileGroups = value;
            }
        }

        public float GridStart
        {
            get
            {
                return _gridStart;
            }

            set
            {
                _gridStart = value;
            }
        }

        public float GridEnd
        {
            get
            {
                return _gridEnd;
            }

            set
            {
                _gridEnd = value;
            }
        }

        /// <summary>
        /// Destroys any existing groups and starts over with an empty list and sentinel bounds.
        /// </summary>
        public void ResetGrid()
        {
            DestroyGrid();
            _tileGroups = new List<TileGroup>();
            _gridStart = float.MaxValue;
            _gridEnd = float.MinValue;
        }

        /// <summary>
        /// Object destruction in Unity is deferred to the end of the frame. An empty list is left
        /// in place as it is, and the grid bounds are not touched here.
        /// </summary>
        public void DestroyGrid()
        {
            if (_tileGroups != null && _tileGroups.Count > 0)
            {
                for (int i = 0; i < _tileGroups.Count; i++)
                {
                    _tileGroups[i].DestroyTiles();
                    GameObject.Destroy(_tileGroups[i].GroupTransform.gameObject);
                }
                _tileGroups.Clear();
                _tileGroups = null;
            }
        }

        /// <summary>
        /// When knownStart is true, the tile keeps its TileStart and goes into the first group that
        /// has room at that start. Otherwise, the tile is moved to the earliest free end among the
        /// groups' last tiles.
        /// </summary>
        public void AddTile(Tile newTile, bool knownStart = false)
        {
            int tileRowIndex;

            if (knownStart)
            {
                //Find which tileGroup has free space at this position
                tileRowIndex = FindTileSpace(newTile.TileLength, newTile.TileStart);
            }
            else
            {//Find tileGroup with free space at any place
                float tileStart;
                //Find the first place that can contains the tile
                FindTileSpace(newTile.TileLength, out tileStart, out tileRowIndex);
                //Set the tile position
                newTile.TileStart = tileStart;
            }

            //Add the tile on the tileGroup
            AddTile(newTile, tileRowIndex);
        }

        /// <summary>
        /// The index must refer to an existing group, which the FindTileSpace methods ensure by
        /// appending a new group when none fits.
        /// </summary>
        public void AddTile(Tile newTile, int tileGroupIndex)
        {            
            //Update grid start and end
            float previousStart = _gridStart;
            // For example, a grid spanning 2 to 6 that receives a tile at start 0 with length 3
            // becomes 0 to 6. Because the start dropped from 2 to 0, every existing tile is
            // re-placed so its offset stays correct.
            _gridStart = Mathf.Min(_gridStart, newTile.TileStart);
            _gridEnd = Mathf.Max(_gridEnd, newTile.TileEnd);
            //Move the tiles already placed when the grid start changes
            if (_gridStart < previousStart && _tileGroups != null)
            {
                for (int g = 0; g < _tileGroups.Count; g++)
                {
                    if (_tileGroups[g].Tiles != null)
                    {
                        for (int t = 0; t < _tileGroups[g].Tiles.Count; t++)
                        {
                            PlaceTile(_tileGroups[g].Tiles[t]);
                        }
                    }
                }
            }
            //Resize the grid with all tiles
            ResizeGrid();


            //Set the tile axis size
            float sizeAtAxis = _defaultTileAxisSize * newTile.TileLength;

            // A tile of length 2 with a DefaultTileAxisSize of 100 gets 200 pixels along the grid
            // axis.
            RectTransform rectTransform = newTile.transform as RectTransform;
            //Find the current tileGroup (row or column)
            TileGroup selectedTileGroup = _tileGroups[tileGroupIndex];
            // worldPositionStays is false, so local values are kept under the group. The tile is
            // then sized before PlaceTile runs, because PlaceTile reads the rect size.
            rectTransform.SetParent(selectedTileGroup.GroupTransform, false);

            //Set tile size
            newTile.SetTileSize(_gridAxis, sizeAtAxis);

            //Set the tile position
            PlaceTile(newTile);

            if (selectedTileGroup.Tiles == null)
            {
                selectedTileGroup.Tiles = new List<Tile>();
            }

            //Add the tile on tileGroup
            selectedTileGroup.Tiles.Add(newTile);
        }

        /// <summary>
        /// Adds pivot times size to the unit offset so the tile's leading edge lands at its offset.
        /// For example, with _gridStart 1, start 3, unit 100, pivot 0.5 and width 200, the result
        /// is 200 + 100 = 300, which puts the left edge at 200. Only the grid-axis coordinate
        /// changes.
        /// </summary>
        private void PlaceTile(Tile tile)
        {
            RectTransform rectTransform = tile.transform as RectTransform;
            float aPos = ((tile.TileStart - _gridStart) * _defaultTileAxisSize) + (rectTransform.pivot[(int)_gridAxis] * rectTransform.rect.size[(int)_gridAxis]);

            if (_gridAxis == RectTransform.Axis.Horizontal)
            {
                rectTransform.anchoredPosition = new Vector2(aPos, rectTransform.anchoredPosition.y);
            }
            else
            {
                rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, aPos);
            }
        }

        /// <summary>
        /// The length is the span in units times the unit size; bounds of 0 to 6 with 100 per unit
        /// give 600.
        /// </summary>
        public void ResizeGrid()
        {
            _gridTransform.SetSizeWithCurrentAnchors(_gridAxis, (_gridEnd - _gridStart) * _defaultTileAxisSize);
        }

        /// <summary>
        /// Find is tileGroups contains space on tileGroups for this tileSize at this position
        /// </summary>
        /// <param name="tileSize"></param>
        /// <param name="tileStart"></param>
        /// <returns></returns>
        private int FindTileSpace(float tileSize, float tileStart)
        {
            // A first-fit search over groups in order. A group fits if the start is at or after
            // the end of its last tile, and Approximately absorbs float rounding. Only each
            // group's last tile is checked, and an empty group is accepted at once. When nothing
            // fits, a new group is appended and its index returned.
            int tileRowIndex = 0;
            bool tileGroupFound = false;
            //Find tileRow with free space
            if (_tileGroups != null)
            {
                for (int g = 0; g < _tileGroups.Count; g++)
                {
                    List<Tile> tiles = _tileGroups[g].Tiles;

                    if (tiles != null && tiles.Count > 0)
                    {
                        //When we found a line with free space, break
                        if (tileStart >= tiles[tiles.Count - 1].TileEnd || Mathf.Approximately(tileStart, tiles[tiles.Count - 1].TileEnd))
                        {
                            tileRowIndex = g;
                            tileGroupFound = true;
                            break;
                        }
                    }
                    else
                    {
                        //An empty line
                        tileGroupFound = true;
                        tileRowIndex = g;
                        break;
                    }
                }

                //if we don't find tiles with free space, create a new one
                if (!tileGroupFound)
                {
                    tileRowIndex = _tileGroups.Count;
                    _tileGroups.Add(new TileGroup(_gridTransform, tileRowIndex));
                }
            }
            else
            {
                // With no list yet, ResetGrid creates an empty one and group 0 is added to it.
                ResetGrid();

                tileRowIndex = 0;
                _tileGroups.Add(new TileGroup(_gridTransform, tileRowIndex));
            }

            return tileRowIndex;
        }

        /// <summary>
        /// Picks the group whose last tile ends earliest, and that end becomes the tile's start.
        /// Strict comparison keeps the earlier group on ties, and the MaxValue seed makes the first
        /// non-empty group a candidate. An empty group wins immediately with start 0. For example,
        /// if group 0 ends at 5 and group 1 ends at 3, the result is group 1 with start 3.
        /// </summary>
        private void FindTileSpace(float tileSize, out float tileStart, out int tileGroupIndex)
        {
            tileStart = float.MaxValue;
            tileGroupIndex = 0;
            bool tileGroupFound = false;
            //Find tileGroups with free space
            if (_tileGroups != null)
            {
                for (int g = 0; g < _tileGroups.Count; g++)
                {
                    List<Tile> tiles = _tileGroups[g].Tiles;

                    if (tiles != null && tiles.Count > 0)
                    {
                        //Test if its the group with the first free tile
                        if (tileStart > tiles[tiles.Count - 1].TileEnd)
                        {
                            tileStart = tiles[tiles.Count - 1].TileEnd;
                            tileGroupIndex = g;
                            tileGroupFound = true;
                        }
                    }
                    else
                    {
                        //An empty line
                        tileStart = 0;
                        tileGroupIndex = g;
                        tileGroupFound = true;
                        break;
                    }
                }

                //if we don't find tiles with free space, create a new one
                if (!tileGroupFound)
                {
                    // Reached when the list exists but has no groups, for example right after
                    // ResetGrid. Group 0 is then created with start 0.
                    tileGroupIndex = _tileGroups.Count;
                    tileStart = 0;
                    _tileGroups.Add(new TileGroup(_gridTransform, tileGroupIndex));
                    return;
                }
            }
            else
            {
                ResetGrid();
                tileStart = 0;
                tileGroupIndex = 0;
                _tileGroups.Add(new TileGroup(_gridTransform, tileGroupIndex));
            }
        }

        /// <summary>
        /// One row or column of the grid: a generated RectTransform plus the tiles parented under
        /// it, kept in the order they were added.
        /// </summary>
        [System.Serializable]
        public class TileGroup
        {
            RectTransform _groupTransform;

            List<Tile> _tiles;

            public RectTransform GroupTransform
            {
                get
                {
                    return _groupTransform;
                }

                set
                {
                    _groupTransform = value;
                }
            }

            public List<Tile> Tiles
            {
                get
                {
                    return _tiles;
                }

                set
                {
                    _tiles = value;
                }
            }

            /// <summary>
            /// Creates a child object with a RectTransform and a LayoutElement, named by a
            /// two-digit index, so index 3 gives TileGroup03.
            /// </summary>
            public TileGroup(RectTransform parent, int groupIndex = 0)
            {
                GameObject GroupInstance = new GameObject("TileGroup" + groupIndex.ToString("d2"), new System.Type[2] { typeof(RectTransform), typeof(LayoutElement) });
                _groupTransform = GroupInstance.GetComponent<RectTransform>();
                _groupTransform.SetParent(parent, false);
                _tiles = new List<Tile>();
            }

            /// <summary>
            /// Destroys the tile objects but keeps an empty, non-null list.
            /// </summary>
            public void ResetTiles()
            {
                if (_tiles != null && _tiles.Count > 0)
                {
                    for (int i = 0; i < _tiles.Count; i++)
                    {
                        GameObject.Destroy(_tiles[i].gameObject);
                    }
                    _tiles.Clear();
                }
                else
                {
                    _tiles = new List<Tile>();
                }
            }

            /// <summary>
            /// Unlike ResetTiles, this sets the list to null, but only when it held tiles.
            /// </summary>
            public void DestroyTiles()
            {
                if (_tiles != null && _tiles.Count > 0)
                {
                    for (int i = 0; i < _tiles.Count; i++)
                    {
                        GameObject.Destroy(_tiles[i].gameObject);
                    }
                    _tiles.Clear();
                    _tiles = null;
                }
            }
        }
    }
}
