using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// A pool of <see cref="ComputeBuffer"/>.
    /// </summary>
    /// <remarks>
    /// When a <see cref="ComputeBuffer"/> is requested, it will looked for an available ComputeBuffer (with the same stride and type).
    /// If none is found, a new one is created from scratch.
    /// When a <see cref="ComputeBuffer"/> isn't useful anymore, it is preferable to store it into the pool, instead of releasing it (and destroying it).
    /// 
    /// This pool allows to avoid having too much ComputeBuffers when not useful anymore, but to get back an unused one almost instantly when a new instance is requested.
    /// 
    /// ComputeBuffers are organized by stacks: one for each size pooled.
    /// For example if two 2048 sized buffers are stored, and one 4096 sized, the available buffers are:
    /// - 1 ComputeBuffer sized 4096.
    /// - 2 ComputeBuffers sized 2048.
    /// 
    /// If a new 2048 sized buffer is requested, one of the previously stored ComputeBuffers is returned.
    /// If a new 512 sized buffer is requested, since there is no 512 sized stack, we return a 2048 sized ComputeBuffer, that won't be flushed if unused later (but can be returned later if should have a better size).
    /// </remarks>
    public class ComputeBufferPool
    {
        /// <summary>
        /// Keyed first by a type/stride hash, then by element count in a sorted list, so iteration
        /// visits sizes from smallest up.
        /// </summary>
        private Dictionary<int, DrasarioSortedList<int, Stack<ComputeBuffer>>> _computeBuffers;
        /// <summary>
        /// Buffers handed out, remembered with their type so Store can find their stack again.
        /// </summary>
        private List<TypedComputeBuffer> _computeBuffersUsed;

        public ComputeBufferPool()
        {
            _computeBuffers = new Dictionary<int, DrasarioSortedList<int, Stack<ComputeBuffer>>>();
            _computeBuffersUsed = new List<TypedComputeBuffer>();
        }

        /// <summary>
        /// Request a <see cref="ComputeBuffer"/>.
        /// </summary>
        /// <param name="count">Minimum element count.</param>
        /// <param name="stride">Type size, in bytes.</param>
        /// <param name="type">The type of the buffer.</param>
        /// <returns>A ComputeBuffer corresponding to your requests (if there are corresponding unused buffers, then a new one will be instantiated).</returns>
        public ComputeBuffer New(int count, int stride, ComputeBufferType type)
        {
            // Each type/stride pair maps to its own key and its own set of stacks.
            int bufferHashCode = GetBufferHashCode(stride, type);

            DrasarioSortedList<int, Stack<ComputeBuffer>> stackPerSize = null;

            if (!_computeBuffers.ContainsKey(bufferHashCode))
            {
                Logger.LogWarning(GetType().Name, "Not found in pool (no corresponding type/stride), create a new ComputeBuffer from scratch.");
                // New keys start with an empty sorted list; the first request creates its size
                // below.
                stackPerSize = new DrasarioSortedList<int, Stack<ComputeBuffer>>(1);
                _computeBuffers.Add(bufferHashCode, stackPerSize);
            }
            else
            {
                stackPerSize = _computeBuffers[bufferHashCode];
            }

            Stack<ComputeBuffer> stack = null;
            int chosenSize = -1;

            // try to find a ComputeBuffer matching the request.
            foreach (KeyValuePair<int, Stack<ComputeBuffer>> kvp in stackPerSize)
            {
                int size = kvp.Key;
                Stack<ComputeBuffer> currentStack = kvp.Value;

                if (size >= count)
                {
                    if (chosenSize == -1)
                    {
                        chosenSize = size;
                    }

                    if (currentStack.Count > 0)
                    {
                        stack = currentStack;
                        break;
                    }
                }
            }

            ComputeBuffer computeBuffer = null;

            if (stack == null)
            {
                // A new size is rounded up to a power of two, so a request for 300 creates a
                // 512-element stack and buffer.
                if (chosenSize == -1)
                {
                    // no bigger size was found. Instantiate a brand new one from scratch.
                    int size = Mathf.NextPowerOfTwo(count);
                    stackPerSize.Add(size, new Stack<ComputeBuffer>(1));
                    computeBuffer = new ComputeBuffer(size, stride, type);
                }
                else
                {
                    // we can take from a bigger if available.
                    computeBuffer = new ComputeBuffer(chosenSize, stride, type);
                }
            }
            else
            {
                computeBuffer = stack.Pop();
            }

            // Every buffer handed out is tracked; Store relies on this list to accept it back.
            _computeBuffersUsed.Add(new TypedComputeBuffer(computeBuffer, type));
            return computeBuffer;
        }

        /// <summary>
        /// Store a ComputeBuffer in it's corresponding stack.
        /// </summary>
        /// <param name="computeBuffer">A ComputeBuffer no longer in use.</param>
        public void Store(ComputeBuffer computeBuffer)
        {
            TypedComputeBuffer? typedComputeBuffer = null;
            int foundIndex = -1;

            for (int i = 0; i < _computeBuffersUsed.Count; i++)
            {
                TypedComputeBuffer potentialTypedComputeBuffer = _computeBuffersUsed[i];
                if (potentialTypedComputeBuffer.ComputeBuffer == computeBuffer)
                {
                    typedComputeBuffer = potentialTypedComputeBuffer;
                    foundIndex = i;
                    break;
                }
            }

            if (typedComputeBuffer != null)
            {
                _computeBuffersUsed.RemoveAt(foundIndex);
            }
            else
            {
                Logger.LogWarning(GetType().Name, "Can't store this ComputeBuffer in pool (never used).");
                computeBuffer.Release();
                return;
            }

            // The stride comes from the buffer itself while the type comes from the record, since
            // ComputeBuffer does not expose its type here.
            int bufferHashCode = GetBufferHashCode(typedComputeBuffer.Value.ComputeBuffer.stride, typedComputeBuffer.Value.Type);
            if (_computeBuffers.ContainsKey(bufferHashCode))
            {
                DrasarioSortedList<int, Stack<ComputeBuffer>> stackPerSize = _computeBuffers[bufferHashCode];
                // Only counts with an existing stack are accepted; a count mismatch releases the
                // buffer.
                if (stackPerSize.ContainsKey(computeBuffer.count))
                {
                    stackPerSize[computeBuffer.count].Push(computeBuffer);
                }
                else
                {
                    Logger.LogError(GetType().Name, "Can't store this ComputeBuffer in pool (error no count).");
                    computeBuffer.Release();
                }
            }
            else
            {
                Logger.LogError(GetType().Name, "Can't store this ComputeBuffer in pool (error no type/stride).");
                computeBuffer.Release();
            }
        }

        /// <summary>
        /// Store a predefined batch of ComputeBuffers, easier than creating them and pushing into the pool manually.
        /// </summary>
        /// <param name="instanceCount">Number of ComputeBuffers stored.</param>
        /// <param name="count">Element count.</param>
        /// <param name="stride">Type size, in bytes.</param>
        /// <param name="type">Buffer type.</param>
        public void Store(int instanceCount, int count, int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            int bufferHashCode = GetBufferHashCode(stride, type);

            DrasarioSortedList<int, Stack<ComputeBuffer>> stackPerSize = null;

            if (!_computeBuffers.ContainsKey(bufferHashCode))
            {
                stackPerSize = new DrasarioSortedList<int, Stack<ComputeBuffer>>(1);
                _computeBuffers.Add(bufferHashCode, stackPerSize);
            }
            else
            {
                stackPerSize = _computeBuffers[bufferHashCode];
            }

            Stack<ComputeBuffer> stack = null;

            if (!stackPerSize.ContainsKey(count))
            {
                stack = new Stack<ComputeBuffer>(instanceCount);
                stackPerSize.Add(count, stack);
            }
            else
            {
                stack = stackPerSize[count];
            }

            for (int i = 0; i < instanceCount; i++)
            {
                ComputeBuffer computeBuffer = new ComputeBuffer(count, stride, type);
                stack.Push(computeBuffer);
            }

            // Grows the tracking list capacity ahead of the buffers being handed out later.
            _computeBuffersUsed.Capacity += instanceCount;
        }

        /// <summary>
        /// Release all ComputeBuffers (and flush from the memory).
        /// </summary>
        public void Clear()
        {
            if (_computeBuffers != null)
            {
                foreach (KeyValuePair<int, DrasarioSortedList<int, Stack<ComputeBuffer>>> keyValuePair in _computeBuffers)
                {
                    DrasarioSortedList<int, Stack<ComputeBuffer>> stackPerSize = keyValuePair.Value;

                    foreach (KeyValuePair<int, Stack<ComputeBuffer>> kvp in stackPerSize)
                    {
                        Stack<ComputeBuffer> currentStack = kvp.Value;

                        while (currentStack.Count > 0)
                        {
                            ComputeBuffer computeBuffer = currentStack.Pop();
                            computeBuffer.Release();
                        }
                    }

                    stackPerSize.Clear();
                }

                _computeBuffers.Clear();
                _computeBuffers = null;
            }

            // Also releases buffers still handed out, so callers must stop using them after Clear.
            Flush();
        }

        /// <summary>
        /// As this pool can handle multiple type/stride pairs, I have to associate them uniquely to be able to retrieve corresponding list(s).
        /// </summary>
        private int GetBufferHashCode(int stride, ComputeBufferType type)
        {
            return ((int)type << 16) | (stride & 0xFFFF);
        }

        private void Flush()
        {
            if (_computeBuffersUsed != null)
            {
                for (int i = 0; i < _computeBuffersUsed.Count; i++)
                {
                    _computeBuffersUsed[i].ComputeBuffer.Release();
                };
                _computeBuffersUsed.Clear();
                _computeBuffersUsed = null;
            }
        }

        private struct TypedComputeBuffer
        {
            public ComputeBuffer ComputeBuffer;
            public ComputeBufferType Type;

            public TypedComputeBuffer(ComputeBuffer computeBuffer, ComputeBufferType type)
            {
                ComputeBuffer = computeBuffer;
                Type = type;
            }
        }
    }
}
