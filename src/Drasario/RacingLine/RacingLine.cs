/*
 * Keeps a racing line as an ordered, doubly linked chain of items, with optional wraparound from
 * the last item to the first. Items are stored in two serialized lists, split by whether they are
 * collections. Initialize rebuilds the runtime chain from those lists in Index order, accumulates
 * distances and smooths the curvature and slope radii. It must run before the query, simulation
 * and merge methods, which all read the runtime chain. Clone, the two MergeWith overloads and
 * CopyPositionFrom each pair or copy items by their position in that chain.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Drasario.Common;
using Drasario.Serialization;
using Drasario.TrackNetwork;

namespace Drasario.RacingLine
{
    [Serializable]
    public class RacingLine
    {
        public const float MaxLength = 10000;

        /// <summary>
        /// Set only by Initialize and copied by Clone and MergeWith; it has no serialization
        /// attribute, so a deserialized line reports false until Initialize runs.
        /// </summary>
        bool _isInitialized;
        List<RacingLineItem> _items = new List<RacingLineItem>(); //< Actual racing line items (built from _pureItems and/or _itemCollections)
        /// <summary>
        /// Serialized storage for items that are RacingLineItemCollection instances. Add sends each
        /// item to this list or to _pureItems by its runtime type, so an item added that way sits
        /// in exactly one of the two lists.
        /// </summary>
        [DtdSerializeField, SerializeField] List<RacingLineItemCollection> _itemCollections = new List<RacingLineItemCollection>();
        [DtdSerializeField, SerializeField] List<RacingLineItem> _pureItems = new List<RacingLineItem>();

        #region PUBLIC API
        public RacingLine()
        {
        }

        /// <summary>
        /// Copies only the serialized lists, cloning every collection and pure item; the runtime
        /// chain in _items stays empty until Initialize is called on the copy.
        /// </summary>
        public RacingLine(RacingLine other)
        {
            foreach ( RacingLineItemCollection hItemCollection in other._itemCollections )
            {
                _itemCollections.Add((RacingLineItemCollection)hItemCollection.Clone());
            }

            foreach ( RacingLineItem hPureItem in other._pureItems )
            {
                _pureItems.Add(hPureItem.Clone());
            }
        }

        /// <summary>
        /// Counts serialized storage, so it can be true while IsValid is false on a line that has
        /// not been initialized yet.
        /// </summary>
        public bool HasSerializedItems => _itemCollections.Count + _pureItems.Count > 0;
        public int SerializedItemsCount => _itemCollections.Count + _pureItems.Count;

        /// <summary>
        /// Two items are the minimum needed to form one segment; TryGetTurns returns false below
        /// this.
        /// </summary>
        public bool IsValid => ItemCount > 1;

        public List<RacingLineItem> Items => _items;

        public int ItemCount => _items.Count;
        
        [HideInInspector] public RacingLineItem FirstItem => ItemCount > 0 ? _items[0] : null;

        [HideInInspector] public RacingLineItem LastItem
        {
            get
            {
                int hNumberOfItems = ItemCount;

                return hNumberOfItems > 0 ? _items[hNumberOfItems - 1] : null;
            }
        }

        public bool IsClosed
        {
            // Fewer than three items never counts as closed, even if the last item is linked back
            // to the first.
            get => ItemCount > 2 && LastItem.NextItem == FirstItem;
            internal set
            {
                int hNumberOfItems = ItemCount;

                if ( hNumberOfItems > 0 )
                {
                    // Asking to close a line of one or two items opens it instead, because
                    // BindItems then links the last item to null. On an empty line the setter does
                    // nothing.
                    bool hIsClosed = hNumberOfItems > 2 && value;

                    BindItems(LastItem, hIsClosed ? FirstItem : null);
                }
            }
        }

        public bool IsInitialized => _isInitialized;

        [HideInInspector] public RacingLineItem this[int index] => _items[index];

        /// <summary>
        /// Breaks both neighbour links of every item in all three lists, then clears the lists and
        /// sets them to null. Members that read the lists afterwards would throw, so call this only
        /// when the line is discarded.
        /// </summary>
        public void Destroy()
        {
            if ( _pureItems != null )
            {
                foreach ( RacingLineItem hPureItem in _pureItems )
                {
                    hPureItem.NextItem = null;
                    hPureItem.PreviousItem = null;
                }

                _pureItems.Clear();
                _pureItems = null;
            }

            if ( _itemCollections != null )
            {
                foreach ( RacingLineItemCollection hItemCollection in _itemCollections )
                {
                    hItemCollection.NextItem = null;
                    hItemCollection.PreviousItem = null;
                }

                _itemCollections.Clear();
                _itemCollections = null;
            }

            if ( _items != null )
            {
                foreach ( RacingLineItem hItem in _items )
                {
                    hItem.NextItem = null;
                    hItem.PreviousItem = null;
                }

                _items.Clear();
                _items = null;
            }
        }

        /// <summary>
        /// Builds a deep copy by cloning items in chain order. Add also files each clone into the
        /// copy's serialized lists, and BindItems links it to the clone before it; a null previous
        /// item for the first clone leaves its back link unset. The closed state is restored from
        /// the wraparound link.
        /// </summary>
        public RacingLine Clone()
        {
            RacingLine hClonedRacingLine = new RacingLine();

            RacingLineItem hPreviousItem = null;
            int hNumberOfItems = ItemCount;

            for ( int i = 0; i < hNumberOfItems; ++i )
            {
                RacingLineItem hClonedItem = _items[i].Clone();

                hClonedRacingLine.Add(hClonedItem);
                hClonedRacingLine.BindItems(hPreviousItem, hClonedItem);

                hPreviousItem = hClonedItem;
            }

            hClonedRacingLine.IsClosed = IsClosed;
            hClonedRacingLine._isInitialized = _isInitialized;

            return hClonedRacingLine;
        }

        public bool TryProjectOnMeshColliders()
        {
            bool hHasItemBeenRaised = false;
            foreach ( RacingLineItem hItem in _items )
            {
                RaycastHit hHit;
                // Casts from one unit above the item, straight down, over 10 units, so surfaces
                // between 1 unit above and 9 units below the item are found. Items with no hit
                // there keep their position.
                if ( UnityEngine.Physics.Raycast(hItem.Position + Vector3.up, Vector3.down, out hHit, 10) )
                {
                    Vector3 hToHitPoint = hHit.point - hItem.Position;

                    // Moves the item by the full offset so its position lands exactly on the hit
                    // point; this can lower the item as well as raise it.
                    hItem.Translate(hToHitPoint);

                    hHasItemBeenRaised = true;
                }
            }

            return hHasItemBeenRaised;
        }

        /// <summary>
        /// Linear search on the serialized Index, pure items first, then collections; the first
        /// match wins. Initialize relies on this to walk items in Index order.
        /// </summary>
        public bool TryFindItem(int index, out RacingLineItem item)
        {
            for ( int i = 0; i < _pureItems.Count; ++i )
            {
                RacingLineItem hPureItem = _pureItems[i];
                if ( hPureItem.Index == index )
                {
                    item = hPureItem;
                    return true;
                }
            }

            for ( int i = 0; i < _itemCollections.Count; ++i )
            {
                RacingLineItemCollection hItemCollection = _itemCollections[i];
                if ( hItemCollection.Index == index )
                {
                    item = hItemCollection;
                    return true;
                }
            }

            item = null;

            return false;
        }

        /// <summary>
        /// Reverse of the Index lookup, comparing items with ==; returns -1 when the item is in
        /// neither serialized list, including when it only appears as a co-item.
        /// </summary>
        public bool TryFindItemIndex(RacingLineItem item, out int index)
        {
            for ( int i = 0; i < _pureItems.Count; ++i )
            {
                RacingLineItem hPureItem = _pureItems[i];
                if ( hPureItem == item )
                {
                    index = hPureItem.Index;
                    return true;
                }
            }

            for ( int i = 0; i < _itemCollections.Count; ++i )
            {
                RacingLineItemCollection hItemCollection = _itemCollections[i];
                if ( hItemCollection == item )
                {
                    index = hItemCollection.Index;
                    return true;
                }
            }

            index = -1;

            return false;
        }
        #endregion

        #region INTERNAL API
        /// <summary>
        /// Sets both directions of one link. Either argument may be null: a null item with a
        /// non-null previous item clears that item's forward link, which is how the IsClosed setter
        /// opens a line.
        /// </summary>
        internal void BindItems(RacingLineItem previousItem, RacingLineItem item)
        {
            if ( item != null )
            {
                item.BindWithPreviousItem(previousItem);
            }

            if ( previousItem != null )
            {
                previousItem.BindWithNextItem(item);
            }
        }

        internal bool CanBeClosed()
        {
            if ( ItemCount <= 2 )
            {
                return false;
            }

            RacingLineItem hLastItem = LastItem;
            RacingLineItem hFirstItem = FirstItem;

            // Fails if no forward direction can be derived from the last position to the first,
            // for example when both positions coincide.
            if ( RacingLineItem.TryGetForward(hLastItem.Position, hFirstItem.Position, out Vector3 hToFirstItemForward, out _) == false )
            {
                return false;
            }

            // The gap from the last item to the first must run roughly along the first item's
            // forward; if both vectors are unit length, 0.7 allows up to about 45.6 degrees.
            return hToFirstItemForward.DotProduct(hFirstItem.Forward) > 0.7f;
        }
        #endregion

        /// <summary>
        /// Reports the first item whose absolute curvature radius is below the minimum; the sign,
        /// which carries turn direction, is ignored. An empty line is never broken.
        /// </summary>
        public bool IsBroken( float minCurvatureRadius)
        {
            foreach ( RacingLineItem hItem in _items )
            {
                if ( Mathf.Abs(hItem.CurvatureRadius) < minCurvatureRadius )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the runtime chain from the serialized lists, then smooths radii and sets the
        /// closed state, in that order.
        /// </summary>
        public void Initialize(bool isClosed)
        {
            RacingLineItem hPreviousItem = null;
            RacingLineItem hItem;

            int hItemloopIndex = 0;

            _items.Clear();

            float hDistance = 0;

            // Indices are probed as 0, 1, 2 and so on, and the walk stops at the first missing
            // index, so items after a gap in the numbering are left out of the chain.
            while ( TryFindItem(hItemloopIndex++, out hItem) )
            {
                hItem.InitializeInternalData();

                if ( hPreviousItem != null )
                {
                    BindItems(hPreviousItem, hItem);
                }

                hItem.InitializeInternalData();

                // Distance is cumulative along the chain: with offset magnitudes 2, 3 and 4 the
                // stored distances are 2, 5 and 9. It is computed after binding so each item's
                // offset is taken against the item just linked before it.
                hDistance += hItem.PositionOffsetFromPreviousItemMagnitude;

                hItem.Distance = hDistance;

                _items.Add(hItem);

                hPreviousItem = hItem;
            }

            int hCurvatureMeanWindow = 5;

            // Both filters share the window of 5 and receive one value per item in lockstep, so
            // the curvature filter's IsValid is used to gate the slope update too.
            ValueLowPassFilter hCurvatureRadiusFilter = new ValueLowPassFilter(hCurvatureMeanWindow, 0);
            ValueLowPassFilter hSlopeRadiusFilter = new ValueLowPassFilter(hCurvatureMeanWindow, 0);

            int hNumberOfPasses = 2;
            // The filters are not reset between the two passes, so the second pass starts with
            // values from the end of the line. The first items are then smoothed using the last
            // ones, which suits a line that wraps around.
            while ( hNumberOfPasses-- > 0 )
            {
                int hNumberOfItems = ItemCount;
                for ( int i = 0; i < hNumberOfItems; ++i )
                {
                    hItem = _items[i];

                    hCurvatureRadiusFilter.AddValue(Mathf.Abs(hItem.CurvatureRadius));
                    hSlopeRadiusFilter.AddValue(Mathf.Abs(hItem.SlopeRadius));

                    if ( hCurvatureRadiusFilter.IsValid)
                    {
                        // Only the magnitude is filtered; the original sign, which gives turn or
                        // slope direction, is put back. Mathf.Sign returns 1 for zero, so a zero
                        // radius comes back positive.
                        hItem.CurvatureRadius = Mathf.Sign(hItem.CurvatureRadius) * hCurvatureRadiusFilter.FilteredValue;

                        hItem.SlopeRadius = Mathf.Sign(hItem.SlopeRadius) * hSlopeRadiusFilter.FilteredValue;
                    }
                }
            }

            // Runs after the chain is built, because the setter closes the line only when it holds
            // more than two items.
            IsClosed = isClosed;

            _isInitialized = true;
        }

        /// <summary>
        /// Appends to the runtime chain and to the matching serialized list but creates no links;
        /// callers bind neighbours themselves.
        /// </summary>
        internal void Add(RacingLineItem item)
        {
            _items.Add(item);
            if ( item is RacingLineItemCollection )
            {
                _itemCollections.Add((RacingLineItemCollection)item);
            }
            else
            {
                _pureItems.Add(item);
            }
        }

        /// <summary>
        /// Reaches only items in the runtime chain, so it has no effect before Initialize or Clone
        /// has filled it.
        /// </summary>
        public void SetVehicleHalfWidth(float vehicleHalfWidth)
        {
            foreach ( RacingLineItem hItem in _items )
            {
                hItem.SetVehicleHalfWidth(vehicleHalfWidth);
            }
        }

        internal void SetWallOffset(float wallOffset)
        {
            foreach ( RacingLineItem hItem in _items )
            {
                hItem.SetWallOffset(wallOffset);
            }
        }

        /// <summary>
        /// Pairs items by position in the chain; the source line must have at least as many items
        /// as this one.
        /// </summary>
        public void CopyPositionFrom(RacingLine racingLineToCopy)
        {
            int hNumberOfItems = ItemCount;
            for ( int i = 0; i < hNumberOfItems; ++i)
            {
                _items[i].CopyPositionFrom(racingLineToCopy.Items[i]);
            }
        }

        public bool TryGetInitialNearestData(Vector3 point, Vector3 forward, bool rejectReversedItem, bool stayOnItemSeries, bool isOnWrongWay, bool widthLimit, out Vector3 mainItemNearestPosition, out float mainItemNearestPositionLerpCoefficient, out RacingLineItem nearestItem, out Vector3 nearestPosition, out float nearestPositionLerpCoefficient, out float coefficient, out float lateralDeviationCoefficient, out float signedWidth)
        {
            // For a vehicle going the wrong way the heading is reversed, so items are tested
            // against the direction the line runs.
            Vector3 hForward = isOnWrongWay ? -forward : forward;

            float hNearestDistance = float.MaxValue;

            mainItemNearestPosition = Vector3.zero;
            mainItemNearestPositionLerpCoefficient = 0;
            nearestItem = FirstItem;
            nearestPosition = Vector3.zero;
            nearestPositionLerpCoefficient = 0;
            coefficient = 0;
            lateralDeviationCoefficient = 0;
            signedWidth = 0;

            // Items that contain the point take priority over items that merely lie near it. Until
            // one contains the point, the nearest non-containing result is kept as a fallback;
            // once one does, results that do not contain the point are ignored.
            bool hIsValidPositionFound = false;

            foreach ( RacingLineItem hItem in _items )
            {
                bool hContains;
                float hDistance;
                Vector3 hMainItemNearestPosition;
                float hMainItemNearestPositionLerpCoefficient;
                RacingLineItem hNearestItem;
                Vector3 hNearestPosition;
                float hNearestPositionLerpCoefficient;
                float hCoefficient;
                float hLateralDeviationCoefficient;
                float hSignedWidth;

                if ( hItem.Contains(point, hForward, rejectReversedItem, stayOnItemSeries, out hContains, out hDistance, out hMainItemNearestPosition, out hMainItemNearestPositionLerpCoefficient, out hNearestItem, out hNearestPosition, out hNearestPositionLerpCoefficient, out hCoefficient, out hLateralDeviationCoefficient, out hSignedWidth, widthLimit, true) )
                {
                    // The first containing item replaces any fallback whatever its distance,
                    // because the flag is still false; later containing items replace it only when
                    // closer.
                    if ( !hIsValidPositionFound || hDistance < hNearestDistance )
                    {
                        hNearestDistance = hDistance;

                        mainItemNearestPosition = hMainItemNearestPosition;
                        mainItemNearestPositionLerpCoefficient = hMainItemNearestPositionLerpCoefficient;
                        nearestItem = hNearestItem;
                        nearestPosition = hNearestPosition;
                        nearestPositionLerpCoefficient = hNearestPositionLerpCoefficient;
                        coefficient = hCoefficient;
                        lateralDeviationCoefficient = hLateralDeviationCoefficient;
                        signedWidth = hSignedWidth;
                    }

                    hIsValidPositionFound = true;
                }
                else if ( !hIsValidPositionFound && hDistance < hNearestDistance )
                {
                    hNearestDistance = hDistance;

                    mainItemNearestPosition = hMainItemNearestPosition;
                    mainItemNearestPositionLerpCoefficient = hMainItemNearestPositionLerpCoefficient;
                    nearestItem = hNearestItem;
                    nearestPosition = hNearestPosition;
                    nearestPositionLerpCoefficient = hNearestPositionLerpCoefficient;

                    coefficient = hCoefficient;
                    lateralDeviationCoefficient = hLateralDeviationCoefficient;
                }

            }

            // False means the outputs describe only the nearest fallback, or the defaults with
            // FirstItem when no item was closer than float.MaxValue or the line is empty.
            return hIsValidPositionFound;
        }

        /// <summary>
        /// Pairs each item with the item at the same position in the other line into a new
        /// collection that keeps this item's arc index, arc time and junction flag. The other line
        /// needs at least as many items.
        /// </summary>
        public RacingLine MergeWith(RacingLine otherRacingLine)
        {
            RacingLine hMergedRacingLine = new RacingLine();
            List<RacingLineItem> hOtherRacingLineItems = otherRacingLine.Items;
            int hNumberOfItems = ItemCount;
            for ( int i = 0; i < hNumberOfItems; ++i )
            {
                RacingLineItem hItem = _items[i];
                RacingLineItem hOtherItem = hOtherRacingLineItems[i];

                // Resets the co-item indices of items that belong to the other line, so that line
                // is changed by the merge.
                hOtherItem.PreviousItemCoItemIndex = 0;
                hOtherItem.NextItemCoItemIndex = 0;

                hItem = new RacingLineItemCollection(hItem.ArcIndex, hItem.ArcTime, hItem, hOtherItem, hItem.IsJunctionItem);

                hMergedRacingLine.Add(hItem);
            }

            hMergedRacingLine.IsClosed = IsClosed;
            hMergedRacingLine._isInitialized = _isInitialized;

            return hMergedRacingLine;
        }

        /// <summary>
        /// Each pair of items decides for itself how to merge under the distance and forward-dot
        /// limits. The merged items are then re-linked, backward links first, then forward links,
        /// and across the wrap when this line is closed.
        /// </summary>
        public RacingLine MergeWith(RacingLine otherRacingLine, float maxDistanceOffset, float minForwardDotProduct)
        {
            RacingLine hMergedRacingLine = new RacingLine();
            List<RacingLineItem> hOtherRacingLineItems = otherRacingLine.Items;
            int hNumberOfItems = ItemCount;
            for ( int i = 0; i < hNumberOfItems; ++i )
            {
                hMergedRacingLine.Add(_items[i].MergeWith(hOtherRacingLineItems[i], maxDistanceOffset, minForwardDotProduct));
            }

            List<RacingLineItem> hMergedGraphItems = hMergedRacingLine.Items;
            for ( int i = 1; i < hNumberOfItems; ++i )
            {
                hMergedGraphItems[i].TryRebindWithPreviousItem(hMergedGraphItems[i - 1], maxDistanceOffset, minForwardDotProduct);
            }

            for ( int i = 0; i < hNumberOfItems - 1; ++i )
            {
                hMergedGraphItems[i].TryRebindWithNextItem(hMergedGraphItems[i + 1], maxDistanceOffset, minForwardDotProduct);
            }

            if ( IsClosed )
            {
                RacingLineItem hFirstItem = hMergedRacingLine.FirstItem;
                RacingLineItem hLastItem = hMergedRacingLine.LastItem;

                hFirstItem.TryRebindWithPreviousItem(hLastItem, maxDistanceOffset, minForwardDotProduct);
                hLastItem.TryRebindWithNextItem(hFirstItem, maxDistanceOffset, minForwardDotProduct);
            }

            hMergedRacingLine.IsClosed = IsClosed;
            hMergedRacingLine._isInitialized = _isInitialized;

            return hMergedRacingLine;
        }

        public bool TryGetClosestItem(Vector3 point, out RacingLineItem item, float maxDistance = 20)
        {
            // Works in squared distance to avoid square roots: the default limit of 20 becomes
            // 400. The comparison is strict, so an item exactly at the limit is not returned, and
            // on a tie the earlier item in the chain is kept.
            float hNearestDistanceSqr = maxDistance * maxDistance;

            RacingLineItem hClosestItem = null;

            int hNumberOfItems = ItemCount;

            for ( int i = 0; i < hNumberOfItems; ++i )
            {
                item = _items[i];

                float hDistanceSqr = (item.Position - point).sqrMagnitude;

                if ( hDistanceSqr < hNearestDistanceSqr && hDistanceSqr < hNearestDistanceSqr )
                {
                    hNearestDistanceSqr = hDistanceSqr;
                    hClosestItem = item;
                }
            }

            item = hClosestItem;

            return item != null;
        }

        /// <summary>
        /// Returns the first item in chain order whose area contains the point, not necessarily the
        /// closest one.
        /// </summary>
        public bool TryFindItem(Vector3 point, out RacingLineItem item)
        {
            int hNumberOfItems = ItemCount;

            for ( int i = 0; i < hNumberOfItems; ++i )
            {
                item = _items[i];
                if ( item.Contains(point) )
                {
                    return true;
                }
            }

            item = null;

            return false;
        }

        /// <summary>
        /// Like the position lookup above, but it also tests each collection's co-items, so the
        /// returned item can be a co-item that is not in the chain. A zero forward is passed with
        /// reversed items allowed and width limits on.
        /// </summary>
        public bool TryFindRealItem(Vector3 point, out RacingLineItem item)
        {
            {
                int hNumberOfItems = ItemCount;
                bool hContains;
                float hDistance;
                Vector3 hMainItemNearestPosition;
                float hMainItemNearestPositionLerpCoefficient;
                RacingLineItem hNearestItem;
                Vector3 hNearestPosition;
                float hNearestPositionLerpCoefficient;
                float hCoefficient;
                float hLateralDeviationCoefficient;
                float hSignedWidth;

                for ( int i = 0; i < hNumberOfItems; ++i )
                {
                    item = _items[i];
                    if ( item.Contains(point, Vector3.zero, false, true, out hContains, out hDistance, out hMainItemNearestPosition, out hMainItemNearestPositionLerpCoefficient, out hNearestItem, out hNearestPosition, out hNearestPositionLerpCoefficient, out hCoefficient, out hLateralDeviationCoefficient, out hSignedWidth, true, true) )
                    {
                        return true;
                    }

                    if ( item is RacingLineItemCollection hItemCollection )
                    {
                        for ( int j = 0; j < hItemCollection.CoItemCount; ++j )
                        {
                            item = hItemCollection.CoItems[j];
                            if ( item.Contains(point, Vector3.zero, false, true, out hContains, out hDistance, out hMainItemNearestPosition, out hMainItemNearestPositionLerpCoefficient, out hNearestItem, out hNearestPosition, out hNearestPositionLerpCoefficient, out hCoefficient, out hLateralDeviationCoefficient, out hSignedWidth, true, true) )
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            item = null;

            return false;
        }

        /// <summary>
        /// Missing bounds default to the whole chain. Fewer than two items sets turns to null and
        /// leaves items unchanged; otherwise the search is handed to the first item, which walks
        /// forward to the limit item.
        /// </summary>
        public bool TryGetTurns(float minLength, float absMinAngleInDeg, float absMaxCurvatureRadius, ref List<RacingLineTurn> turns, ref List<RacingLineItem> items, RacingLineItem firstItem = null, RacingLineItem limitItem = null, float maxTotalLength = float.MaxValue)
        {
            if ( IsValid == false )
            {
                turns = null;
                return false;
            }

            if ( firstItem == null )
            {
                firstItem = FirstItem;
            }

            if ( limitItem == null )
            {
                limitItem = LastItem;
            }

            return firstItem.TryGetTurns(limitItem, minLength, absMinAngleInDeg, absMaxCurvatureRadius, ref turns, ref items, maxTotalLength);
        }

        /// <summary>
        /// Hands the search to the starting item, passing its previous item as the second argument;
        /// the distance is capped by maxDistance.
        /// </summary>
        public bool TryGetNextBrakingPointItemFrom(RacingLineItem initialItem, out RacingLineItem nextBrakingPointItem, out float distance, float maxDistance = float.MaxValue)
        {
            return initialItem.TryGetNextBrakingPointItem(initialItem.PreviousItem, out nextBrakingPointItem, out distance, maxDistance);
        }

        /// <summary>
        /// Same as the forward search but searching backward, again with the starting item's
        /// previous item as the second argument.
        /// </summary>
        public bool TryGetPreviousBrakingPointItemFrom(RacingLineItem initialItem, out RacingLineItem previousBrakingPointItem, out float distance, float maxDistance = float.MaxValue)
        {
            return initialItem.TryGetPreviousBrakingPointItem(initialItem.PreviousItem, out previousBrakingPointItem, out distance, maxDistance);
        }
        
        public void ClearPhysicalParameters()
        {
            foreach ( RacingLineItem hItem in _items )
            {
                hItem.ClearPhysicalParameters();
            }
        }

        /// <summary>
        /// Requires an initialized line whose first item has a next item. The first item is
        /// simulated on its own, then the rest recursively up to the last item, and impulses are
        /// applied to all items only after every position simulation has succeeded.
        /// </summary>
        public bool TrySimulatePosition(bool isComputingShortestPath, RacingLineBuilderParams racingLineBuilderParams)
        {
            RacingLineItem hFirstItem = FirstItem;
            // Any failed step returns false at once, and no impulses are applied in that case.
            if ( hFirstItem.TrySimulatePosition(isComputingShortestPath, racingLineBuilderParams, null) == false )
            {
                return false;
            }

            if ( hFirstItem.NextItem.TrySimulatePositionRec(isComputingShortestPath, racingLineBuilderParams, LastItem) == false )
            {
                return false;
            }

            foreach ( RacingLineItem hItem in _items )
            {
                hItem.TryApplyImpulse(racingLineBuilderParams.SimulationTimeStep, racingLineBuilderParams);
            }

            return true;
        }

        /// <summary>
        /// Equality compares only the serialized lists through DtdEquals; the runtime chain, the
        /// closed state and the initialized flag are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ( obj == null || GetType() != obj.GetType() )
            {
                return false;
            }

            RacingLine hRacingLine = obj as RacingLine;
            return _itemCollections.DtdEquals(hRacingLine._itemCollections) &&
                   _pureItems.DtdEquals(hRacingLine._pureItems);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
