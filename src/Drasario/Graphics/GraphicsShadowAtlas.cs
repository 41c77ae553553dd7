/*
 * Hands out shadow-map regions of the quad tree through caller-held integer handles. Each handle
 * maps to a slot, and each slot holds at most one tree node with its viewport and the frames it
 * was last queried and drawn. _slotsHistoric orders slot indices from least to most recently
 * queried; TryGetSlot refreshes a live handle in place, otherwise takes the oldest slot and finds
 * it a node by keeping its own, taking a free one, reclaiming an old slot's node, or going to
 * deeper levels. A slot stops counting as used a few frames after its last query, which is what
 * lets its node be reclaimed.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Drasario.Graphics
{
    public class GraphicsShadowAtlas : GraphicsQuadTree
    {
        public struct Slot
        {
            public int nodeIndex;
            public int handle;
            public int requestedDepth;
            public int depth;
            public Rect viewport;
            public int lastQueryFrameCount;
            public int lastDrawFrameCount;

            /// <summary>
            /// Stays true until NotifyDraw records a frame; TryGetSlot resets it whenever a slot
            /// gets a node or is revived after going stale, so the caller knows the region must be
            /// rendered again.
            /// </summary>
            public bool IsNewSlot
            {
                get => (lastDrawFrameCount == 0);
            }

            /// <summary>
            /// With the threshold of 3, a slot queried at frame 97 is still used at frame 100 but
            /// no longer at frame 101.
            /// </summary>
            public bool Used
            {
                // Invalid slots are considered free
                get => nodeIndex != -1 && lastQueryFrameCount >= DrasarioRenderPipeline.RenderedFrameIndex - GraphicsShadowAtlas.ValidityFramesCountThreshold;
            }
        }

        private Slot[] _slots;
        private Dictionary<int, int> _slotIdFromHandle;
        /// <summary>
        /// Slot indices from least to most recently queried; the front is the first candidate for
        /// reuse.
        /// </summary>
        private List<int> _slotsHistoric;

        static readonly int ValidityFramesCountThreshold = 3;
        public static readonly int InvalidHandle = -1;
        /// <summary>
        /// Shared by every atlas instance; each new handle takes the next value, so handle values
        /// are not handed out twice.
        /// </summary>
        private static int HandleId = 0;

        public int SlotCount => _slots.Length;

        public ref Slot this[int index] => ref _slots[index];

        public GraphicsShadowAtlas(int split, int depth) : base(split, depth)
        {
            // One slot per node of the deepest level, the level with the most nodes.
            int maxSlotsCount = MaximumUsedNodeCount;

            _slots = new Slot[maxSlotsCount];
            _slotIdFromHandle = new Dictionary<int, int>(maxSlotsCount);
            _slotsHistoric = new List<int>(maxSlotsCount);

            // Initialize all slots as available
            for (int i = 0; i < maxSlotsCount; ++i)
            {
                _slots[i].nodeIndex = -1;
                _slots[i].handle = InvalidHandle;
                _slots[i].lastQueryFrameCount = -1;
                _slots[i].lastDrawFrameCount = 0;
                // Every slot starts without a node and with a query frame of -1, so all are free
                // and listed in index order.
                _slotsHistoric.Add(i);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _slots = null;
            _slotIdFromHandle = null;
            _slotsHistoric = null;
        }

        ~GraphicsShadowAtlas()
        {
            Dispose();
        }

        public override void BeginFrame()
        {
            base.BeginFrame();
        }

        public override void EndFrame()
        {
            base.EndFrame();
        }

        public bool TryGetSlot(ref int handle, int requestedDepth, out int slotIndex, bool allowIncreasingDepth = true)
        {
            int historyOffset;
            int newNodeIndex = -1;

            // First, check for existing valid handle
            if ((handle != InvalidHandle) && _slotIdFromHandle.TryGetValue(handle, out slotIndex))
            {
                // Position of this slot in the history; every later reorder of the requesting slot
                // goes through historyOffset.
                historyOffset = _slotsHistoric.LastIndexOf(slotIndex);

                // A live handle asking for a different depth falls through and has its slot's node
                // replaced below.
                if (requestedDepth == _slots[slotIndex].requestedDepth)
                {
                    // Move the handle to frameHistory's end, considering it as the last used handle
                    _slotsHistoric.RemoveAt(historyOffset);
                    _slotsHistoric.Add(slotIndex);

                    // A handle that went stale but still owns its node keeps the region, yet its
                    // draw frame is reset so the caller redraws it.
                    if (!_slots[slotIndex].Used)
                        _slots[slotIndex].lastDrawFrameCount = 0;

                    _slots[slotIndex].lastQueryFrameCount = DrasarioRenderPipeline.RenderedFrameIndex;


                    // Current handle is valid, return its already allocated slot
                    return true;
                }
            }
            else // Get the oldest unused handle from historic
            {
                historyOffset = 0;
                // A handle not found in the map, including a stale non-invalid value, takes the
                // front slot and later keeps its value as the handle.
                slotIndex = _slotsHistoric[historyOffset];

                // If the oldest handle is already used then all handles are
                if (_slots[slotIndex].Used)
                    return false;
            }

            // Try to recycle an available node
            if (_slots[slotIndex].nodeIndex != -1)
            {
                // If old handle has the same depth as new request, keep it
                if (_slots[slotIndex].depth == requestedDepth)
                {
                    newNodeIndex = _slots[slotIndex].nodeIndex;
                }
                else
                {
                    // Compares the slot's actual depth, which can be deeper than requested, so a
                    // slot that was pushed deeper gives its node back.
                    FreeNode(_slots[slotIndex].nodeIndex);
                    _slots[slotIndex].nodeIndex = -1;
                }

                // Remove the existing handle
                _slotIdFromHandle.Remove(_slots[slotIndex].handle);
                _slots[slotIndex].handle = InvalidHandle;
            }

            // Try to recycle another of the same depth
            int depth = requestedDepth;

            // A free node of the requested depth is tried first; failing that, nodes are reclaimed
            // from the least recently queried unused slots.
            if (newNodeIndex == -1 && !TryGetNode(depth, out newNodeIndex))
            {
                // FindOldestSlot returns a position in the history, not a slot index.
                int oldestSlot = FindOldestSlot(depth);

                if (oldestSlot != -1)
                {
                    int oldestSlotIndex = _slotsHistoric[oldestSlot];
                    int oldestNodeIndex = _slots[oldestSlotIndex].nodeIndex;

                    if (_slots[oldestSlotIndex].depth == requestedDepth)
                    {
                        // The oldest node has the same resolution, recycle it directly
                        newNodeIndex = oldestNodeIndex;
                    }
                    else
                    {
                        FreeNode(oldestNodeIndex);
                        if (!TryGetNode(depth, out newNodeIndex))
                            Common.IDrasarioLogger.LogError<GraphicsLogTag>("GraphicsShadowAtlas", "Unexpected error. It should be able to get a node at this point.");
                    }

                    _slots[oldestSlotIndex].nodeIndex = -1;

                    // Remove the existing handle
                    _slotIdFromHandle.Remove(_slots[oldestSlotIndex].handle);
                    _slots[oldestSlotIndex].handle = InvalidHandle;

                    // Move the freed slot to first index
                    if (oldestSlot > 0)
                    {
                        _slotsHistoric.RemoveAt(oldestSlot);
                        _slotsHistoric.Insert(0, oldestSlotIndex);

                        // Entries before oldestSlot shift right by one after the insert at 0, so
                        // the requesting slot's position is adjusted to keep pointing at it; e.g.
                        // offset 2 with oldestSlot 5 becomes 3.
                        if (historyOffset < oldestSlot)
                            historyOffset++;
                    }
                }
                else
                {
                    // Try to free the old-most slot that has a lower or equal depth (than the one we request)
                    for (int i = 0; i < _slotsHistoric.Count; ++i)
                    {
                        int currentSlot = _slotsHistoric[i];

                        if (_slots[currentSlot].nodeIndex == -1)
                            continue;

                        // Stops at the first used slot, so only unused slots ahead of it in the
                        // history are reclaimed.
                        if (_slots[currentSlot].Used)
                            break;

                        int currentNodeIndex = _slots[currentSlot].nodeIndex;
                        int depthFreed = FreeNode(currentNodeIndex);

                        _slots[currentSlot].nodeIndex = -1;

                        _slotIdFromHandle.Remove(_slots[currentSlot].handle);
                        _slots[currentSlot].handle = InvalidHandle;

                        // Each visited node is freed even when the value FreeNode returns exceeds
                        // depth; the loop ends once a freed depth no greater than the request lets
                        // TryGetNode succeed.
                        if (depthFreed <= depth && TryGetNode(depth, out newNodeIndex))
                        {
                            break;
                        }
                    }

                    // Falls back to ever deeper levels up to Depth - 1; if none has a node, depth
                    // ends equal to Depth and newNodeIndex stays -1.
                    if (newNodeIndex == -1 && allowIncreasingDepth)
                    {
                        do
                        {
                            depth = depth + 1;
                        } while (depth < Depth && !TryGetNode(depth, out newNodeIndex));
                    }
                }
            }

            // In case we had no nodes available
            if (newNodeIndex == -1)
            {
                // Move the slot back to the start of the historic
                if (historyOffset != 0)
                {
                    _slotsHistoric.RemoveAt(historyOffset);
                    _slotsHistoric.Insert(0, slotIndex);
                }

                // The slot may already have lost its node and handle above, so a caller's previous
                // handle is no longer mapped after a failed call.
                slotIndex = -1;
                return false;
            }


            // Create a new handle if needed
            if (handle == InvalidHandle)
                handle = HandleId++;

            // depth keeps the level actually used and requestedDepth the one asked for, so a later
            // call with the same request matches even when a deeper node was given.
            _slots[slotIndex].nodeIndex = newNodeIndex;
            _slots[slotIndex].handle = handle;
            _slots[slotIndex].depth = depth;
            _slots[slotIndex].requestedDepth = requestedDepth;
            _slots[slotIndex].viewport = this[newNodeIndex].viewport;
            _slots[slotIndex].lastQueryFrameCount = DrasarioRenderPipeline.RenderedFrameIndex;
            _slots[slotIndex].lastDrawFrameCount = 0;

            _slotIdFromHandle[handle] = slotIndex;

            // historyOffset still points at this slot, so it moves from there to the back as the
            // most recently queried.
            _slotsHistoric.RemoveAt(historyOffset);
            _slotsHistoric.Add(slotIndex);
            return true;
        }

        /// <summary>
        /// Returns the history position of the oldest unused slot whose node depth is no greater
        /// than depth, or -1 once a used slot is reached or none qualifies; slots without a node
        /// are skipped.
        /// </summary>
        private int FindOldestSlot(int depth)
        {
            for (int i = 0; i < _slotsHistoric.Count; ++i)
            {
                int slot = _slotsHistoric[i];

                if (_slots[slot].nodeIndex == -1)
                    continue;

                if (_slots[slot].Used)
                    return -1; // Early exit, all nodes are used

                if (_slots[slot].depth <= depth)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Records this frame as the draw frame, which turns IsNewSlot false for the slot.
        /// </summary>
        public void NotifyDraw(int slotIndex, bool onlyNotify = false)
        {
            _slots[slotIndex].lastDrawFrameCount = DrasarioRenderPipeline.RenderedFrameIndex;
        }
    }
}
