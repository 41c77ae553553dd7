/*
 * Represents one racing line point that holds several parallel positions at the same arc index and
 * time. The inherited item is the main position, and each entry of _coItems is an extra way. Each
 * co-item stores its slot in CoItemIndex and a back-reference to the collection in MainItem; the
 * constructors, AddCoItem and InitializeInternalData set these. Most overrides run the base
 * behaviour on the main item and then repeat it on each co-item, so moves, offsets and neighbour
 * bindings stay in step across all ways. Merging grows the collection: any incoming position that
 * fits no existing way becomes a new co-item.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Drasario.RacingLine
{
    [Serializable]
    public sealed class RacingLineItemCollection : RacingLineItem, IDtdVersionable
    {
        #region Fields

        /// <summary>
        /// The constructors and AddCoItem give entry i the CoItemIndex i and set its MainItem to
        /// this collection.
        /// </summary>
        [SerializeField] private RacingLineItem[] _coItems = null;
        [DtdSerializeField, SerializeField] private bool _isJunctionItem = false;

        /// <summary>
        /// Holds a list copy of _coItems that only the Dtd serializer uses; it is filled in
        /// OnBeforeSerialize and copied back in OnAfterDeserialize, and null stays null both ways.
        /// </summary>
        [DtdSerializeField] private List<RacingLineItem> _coItemsForDtd = null;

        #endregion Fields

        #region Constructors

        internal RacingLineItemCollection(int arcIndex, float arcTime, RacingLineItem item, RacingLineItem coItem, bool isJunctionItem) : base(arcIndex, arcTime, item)
        {
            coItem.CoItemIndex = 0;
            coItem.MainItem = this;
            _coItems = new RacingLineItem[] { coItem };
            _isJunctionItem = isJunctionItem;
        }

        /// <summary>
        /// Stores the given array itself rather than a copy, so later writes to that array show in
        /// CoItems; each element is numbered by its position and bound to this collection.
        /// </summary>
        internal RacingLineItemCollection(int arcIndex, float arcTime, RacingLineItem item, RacingLineItem[] coItems, bool isJunctionItem) : base(arcIndex, arcTime, item)
        {
            for (int i = 0; i < coItems.Length; i++)
            {
                RacingLineItem coItem = coItems[i];
                coItem.CoItemIndex = i;
                coItem.MainItem = this;
            }
            _coItems = coItems;
            _isJunctionItem = isJunctionItem;
        }

        #endregion Constructors

        #region Properties

        public override bool IsMultiWayItem { get { return true; } }

        public RacingLineItem[] CoItems { get { return _coItems; } }

        public int CoItemCount { get { return _coItems.Length; } }

        public override bool IsJunctionItem { get { return _isJunctionItem; } }

        #endregion Properties

        #region Methods

        /// <summary>
        /// The main item and the co-items always receive isJunctionItem false, and only the
        /// collection keeps the flag. Co-items get negative indices counting down from -1, so three
        /// co-items get -1, -2 and -3.
        /// </summary>
        internal override void InitializeSerializedData(int index, bool isJunctionItem)
        {
            base.InitializeSerializedData(index, false);
            for (int i = 0; i < CoItemCount; i++)
                _coItems[i].InitializeSerializedData(-i - 1, false);
            _isJunctionItem = isJunctionItem;
        }

        /// <summary>
        /// The collection is valid when each co-item has at least one item aligned to the main
        /// item's _forward; an empty co-item array is valid.
        /// </summary>
        internal override bool IsValid()
        {
            //Check if all the items are aligned to the main item
            foreach (RacingLineItem coItem in _coItems)
            {
                if (!coItem.HasItemAlignedTo(_forward))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a new array with the collection itself first and the co-items after it in slot
        /// order, so its length is CoItemCount + 1.
        /// </summary>
        public override RacingLineItem[] GetItems()
        {
            List<RacingLineItem> items = new List<RacingLineItem>();
            items.Add(this);
            items.AddRange(_coItems);
            return items.ToArray();
        }

        /// <summary>
        /// Index -1 selects the main item through the base implementation. Any other value indexes
        /// _coItems directly, so a value below -1 or at least CoItemCount throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override RacingLineItem GetItem(int coItemIndex)
        {
            if (coItemIndex == -1)
                return base.GetItem(coItemIndex);
            return _coItems[coItemIndex];
        }
        
        /// <summary>
        /// Deep-copies each co-item and passes this collection as the source of the main item; the
        /// constructor then renumbers the clones and binds them to the new collection.
        /// </summary>
        internal override RacingLineItem Clone()
        {
            List<RacingLineItem> coItems = new List<RacingLineItem>();
            foreach (RacingLineItem item in _coItems)
                coItems.Add(item.Clone());
            return new RacingLineItemCollection(ArcIndex, ArcTime, this, coItems.ToArray(), IsJunctionItem);
        }

        internal override bool HasItemAlignedTo(Vector3 forward)
        {
            if (base.HasItemAlignedTo(forward))
                return true;

            foreach (RacingLineItem coItem in _coItems)
            {
                if (coItem.HasItemAlignedTo(forward))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// MainItem is assigned again after each co-item's own initialization, so that call cannot
        /// leave the co-item pointing elsewhere.
        /// </summary>
        internal override void InitializeInternalData()
        {
            base.InitializeInternalData();
            foreach (RacingLineItem coItem in _coItems)
            {
                coItem.InitializeInternalData();
                coItem.MainItem = this;
            }
        }

        internal override void SetVehicleHalfWidth(float lateralOffset)
        {
            base.SetVehicleHalfWidth(lateralOffset);
            foreach(RacingLineItem coItem in _coItems)
                coItem.SetVehicleHalfWidth(lateralOffset);
        }

        internal override void SetWallOffset(float wallOffset)
        {
            base.SetWallOffset(wallOffset);
            foreach (RacingLineItem coItem in _coItems)
                coItem.SetWallOffset(wallOffset);
        }

        internal override void Translate(Vector3 positionOffset)
        {
            base.Translate(positionOffset);
            foreach (RacingLineItem coItem in _coItems)
                coItem.Translate(positionOffset);
        }

        /// <summary>
        /// itemToCopy must be a RacingLineItemCollection with at least as many co-items, or the
        /// cast or the indexing throws. Co-items are paired by slot, so slot i copies from slot i.
        /// </summary>
        public override void CopyPositionFrom(RacingLineItem itemToCopy)
        {
            base.CopyPositionFrom(itemToCopy);
            RacingLineItem[] coItems = ((RacingLineItemCollection)itemToCopy)._coItems;
            for (int i = 0; i < _coItems.Length; i++)
                _coItems[i].CopyPositionFrom(coItems[i]);
        }

        /// <summary>
        /// Rebuilds the array with the new co-item appended in the next free slot: with two
        /// existing co-items it becomes index 2.
        /// </summary>
        private void AddCoItem(RacingLineItem coItem)
        {
            coItem.CoItemIndex = _coItems.Length;
            coItem.MainItem = this;
            List<RacingLineItem> coItems = new List<RacingLineItem>(_coItems);
            coItems.Add(coItem);
            _coItems = coItems.ToArray();
        }

        /// <summary>
        /// Co-items are tried before the main item, and the first one that accepts sets the out
        /// item.
        /// </summary>
        internal override bool CanMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct, out RacingLineItem item)
        {
            foreach (RacingLineItem coItem in _coItems)
            {
                if (coItem.CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item))
                    return true;
            }
            return base.CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out item);
        }

        //Used for multi-way item, means one item has the same time on both side
        private bool _TryMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct)
        {
            // When no existing way can absorb otherItem, a new co-item is built from it at this
            // collection's arc index and time, and the method returns false. A true result means
            // an existing way accepted otherItem and nothing was added.
            if (!CanMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct, out RacingLineItem mergeItem))
            {
                AddCoItem(new RacingLineItem(ArcIndex, ArcTime, otherItem));
                return false;
            }
            return true;
        }

        /// <summary>
        /// The out item is always this collection. A collection argument contributes its main item
        /// and then each of its co-items. Each one is checked against the ways already present,
        /// including co-items added earlier in the same call.
        /// </summary>
        protected override bool TryMergeWith(RacingLineItem otherItem, float maxDistanceOffset, float minForwardDotProduct, out RacingLineItem item)
        {
            item = this;

            if (otherItem is RacingLineItemCollection)
            {
                bool isInsideWidthLimit = _TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct);

                RacingLineItemCollection collection = (RacingLineItemCollection)otherItem;
                for (int i = 0; i < collection.CoItemCount; i++)
                {
                    RacingLineItem coItem = collection.CoItems[i];
                    // For bools, &= evaluates both sides, so every remaining co-item is still
                    // merged or added after an earlier one returned false. The result is true only
                    // when all of them fitted existing ways.
                    isInsideWidthLimit &= _TryMergeWith(coItem, maxDistanceOffset, minForwardDotProduct);
                }

                return isInsideWidthLimit;
            }

            return _TryMergeWith(otherItem, maxDistanceOffset, minForwardDotProduct);
        }

        /// <summary>
        /// Every co-item must rebind before the main item is tried. On the first failing co-item
        /// the method returns false at once, and co-items processed before it keep their result.
        /// </summary>
        internal override bool TryRebindWithPreviousItem(RacingLineItem previousItem, float maxDistanceOffset, float minForwardDotProduct)
        {
            foreach (RacingLineItem coItem in _coItems)
            {
                if (!coItem.TryRebindWithPreviousItem(previousItem, maxDistanceOffset, minForwardDotProduct))
                    return false;
            }
            return base.TryRebindWithPreviousItem(previousItem, maxDistanceOffset, minForwardDotProduct);
        }

        internal override bool TryRebindWithNextItem(RacingLineItem nextItem, float maxDistanceOffset, float minForwardDotProduct)
        {
            foreach (RacingLineItem coItem in _coItems)
            {
                if (!coItem.TryRebindWithNextItem(nextItem, maxDistanceOffset, minForwardDotProduct))
                    return false;
            }
            return base.TryRebindWithNextItem(nextItem, maxDistanceOffset, minForwardDotProduct);
        }

        internal override void BindWithPreviousItem(RacingLineItem previousItem)
        {
            // The main item and every co-item are bound to the same previous item, so all ways
            // share that neighbour.
            base.BindWithPreviousItem(previousItem);
            foreach (RacingLineItem coItem in _coItems)
                coItem.BindWithPreviousItem(previousItem);
        }

        internal override void BindWithNextItem(RacingLineItem nextItem)
        {
            base.BindWithNextItem(nextItem);
            foreach (RacingLineItem coItem in _coItems)
                coItem.BindWithNextItem(nextItem);
        }

        public override bool Contains(Vector3 point, Vector3 direction, bool rejectReversedItem, bool stayOnItemSeries,
            out bool isReversedItem, out float distance, out Vector3 mainItemNearestPosition, out float mainItemNearestPositionLerpCoefficient,
            out RacingLineItem nearestItem, out Vector3 nearestPosition, out float nearestPositionLerpCoefficient,
            out float coefficient, out float lateralDeviationCoefficient, out float signedWidth, bool widthLimit, bool exploreAllItems)
        {
            // The main item is tested first through the base implementation. Co-items are explored
            // only when stayOnItemSeries is false and either exploreAllItems is set or this is a
            // junction item. The mainItemNearest outputs always come from the main item.
            bool isInside = false;
            if (base.Contains(point, direction, rejectReversedItem, stayOnItemSeries, out isReversedItem, out distance, out mainItemNearestPosition,
                out mainItemNearestPositionLerpCoefficient, out nearestItem, out nearestPosition, out nearestPositionLerpCoefficient, out coefficient,
                out lateralDeviationCoefficient, out signedWidth, widthLimit, exploreAllItems))
            {
                isInside = true;
                // With widthLimit on, lying inside the main item is enough, so the co-items are
                // skipped.
                if (widthLimit)
                    return true;
            }

            if (stayOnItemSeries || (!exploreAllItems && !IsJunctionItem))
                return isInside;

            foreach (RacingLineItem coItem in _coItems)
            {
                bool coIsReversedItem; float coDistance; Vector3 coNearestPosition; float coLerpCoefficient; float coCoefficient; float coLateralDeviationCoefficient; float coSignedWidth;
                // Any co-item that contains the point makes the overall result true, even if the
                // main item did not.
                isInside |= coItem.Contains(point, direction, rejectReversedItem, out coIsReversedItem, out coDistance, out coNearestPosition, out coLerpCoefficient,
                    out coCoefficient, out coLateralDeviationCoefficient, out coSignedWidth, widthLimit);
                // The strict comparison keeps the earlier candidate on ties: if the main item and
                // a co-item are both at distance 2, the main item's outputs stay.
                if (coDistance < distance)
                {
                    isReversedItem = coIsReversedItem; distance = coDistance; nearestItem = coItem;
                    nearestPosition = coNearestPosition; nearestPositionLerpCoefficient = coLerpCoefficient; coefficient = coCoefficient;
                    lateralDeviationCoefficient = coLateralDeviationCoefficient; signedWidth = coSignedWidth;
                }
            }

            return isInside;
        }

        public override bool Equals(object obj)
        {
            // Only an object of exactly the same runtime type can be equal; it must also match on
            // base state, the junction flag and the co-items, which Utils.Equals compares.
            if (obj == null || GetType() != obj.GetType())
                return false;
            RacingLineItemCollection collection = obj as RacingLineItemCollection;
            if (!base.Equals(obj) || _isJunctionItem != collection._isJunctionItem)
                return false;
            return Utils.Equals(_coItems, collection._coItems);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #region IDtdVersionable

        void IDtdVersionable.OnBeforeSerialize()
        {
            if (_coItems != null)
                _coItemsForDtd = new List<RacingLineItem>(_coItems);
            else
                _coItemsForDtd = null;
        }

        void IDtdVersionable.OnAfterDeserialize(int version)
        {
            // The version argument is not used; the array is rebuilt from the list, or set to null
            // when the list is null.
            if (_coItemsForDtd != null)
                _coItems = _coItemsForDtd.ToArray();
            else
                _coItems = null;
        }

        #endregion IDtdVersionable

        #endregion Methods
    }
}
