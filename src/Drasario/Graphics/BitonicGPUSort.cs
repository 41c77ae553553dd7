/*
 * Sorts uint, int or float data on the GPU with a bitonic network that the CPU drives one pass per
 * dispatch; it can also reorder a uint index list against float values. Callers first run
 * Initialize or InitializeIndirect. These load one compute shader from Resources, look up its
 * kernels and allocate a per-type scratch buffer of MaxElementsCount elements; Clear and
 * ClearIndirect release them. Sort pads any input whose length is not a power of two between 8192
 * and 262144 with the type's maximum value, runs RunBitonicSort, then returns the unpadded part.
 * Each pass either runs at once or is recorded into a given CommandBuffer.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;

#pragma warning disable CS0414
#pragma warning disable CS0108
namespace Drasario.Graphics
{
    /// <summary>
    /// Class that manages the compute shader sorting tasks, using the BitonicSort algorithm.
    /// Computer shader is not LDS optimized, sorting not in place !
    /// </summary>
    public static class BitonicGPUSort
    {
        //ComputeShader bitonic methods performing only one step at a time
        static readonly string BitonicSortUIntName = "BitonicSortUInt";
        static readonly string MatrixTransposeUIntName = "MatrixTransposeUInt";
        static readonly string CopyUIntName = "CopyUInt";

        static readonly string BitonicSortIntName = "BitonicSortInt";
        static readonly string MatrixTransposeIntName = "MatrixTransposeInt";
        static readonly string CopyIntName = "CopyInt";

        static readonly string BitonicSortFloatName = "BitonicSortFloat";
        static readonly string MatrixTransposeFloatName = "MatrixTransposeFloat";
        static readonly string CopyFloatName = "CopyFloat";

        /// <summary>
        /// The indirect kernel has no transpose or copy kernel of its own. BitonicSortIndirect
        /// transposes its index buffer with the uint transpose kernel and the uint scratch buffer,
        /// which is why indirect setup also needs the uint set.
        /// </summary>
        static readonly string BitonicSortIndirectName = "BitonicSortIndirect";

        //block size of a group thread - must fit hardware specs
        static readonly uint BitonicBlockSize = 512;
        //block size for matrix transpose - must fit hardware specs
        static readonly uint TransposeBlockSize = 16;
        //max sort array: can be extended
        public static readonly uint MaxElementsCount = BitonicBlockSize * BitonicBlockSize;
        //min sort array: can't be less than 512 * 16
        public static readonly uint MinElementsCount = BitonicBlockSize * TransposeBlockSize;

        #region Initialization
        /// <summary>
        /// This path is relative to a Resources folder and has no file extension, as Resources.Load
        /// expects. Every kernel below is looked up in this single shader.
        /// </summary>
        static readonly string BitonicSortShaderPath = "ComputeShaders/BitonicSort";
        /// <summary>
        /// One shader is shared by all element types and by the indirect path. No method sets this
        /// field back to null, so it stays loaded after Clear and later Initialize calls skip the
        /// load.
        /// </summary>
        static ComputeShader _bitonicSortShader = null;

        /// <summary>
        /// Each element type has three kernels: the bitonic pass, the transpose and the padding
        /// copy. A type counts as initialized only when all three are valid and its scratch buffer
        /// exists.
        /// </summary>
        static ComputeKernel _bitonicSortUInt;
        static ComputeKernel _matrixTransposeUInt;
        static ComputeKernel _copyBufferUInt;

        /// <summary>
        /// Receives the transposed matrix during the column passes. It is sized to MaxElementsCount
        /// (262144) so that any accepted length fits. It is shared by every sort of this type,
        /// including sorts recorded into different command buffers.
        /// </summary>
        static ComputeBuffer _temporaryBufferUInt = null;

        static ComputeKernel _bitonicSortInt;
        static ComputeKernel _matrixTransposeInt;
        static ComputeKernel _copyBufferInt;

        /// <summary>
        /// Same role as the uint scratch buffer, for int data.
        /// </summary>
        static ComputeBuffer _temporaryBufferInt = null;

        static ComputeKernel _bitonicSortFloat;
        static ComputeKernel _matrixTransposeFloat;
        static ComputeKernel _copyBufferFloat;

        /// <summary>
        /// Same role as the uint scratch buffer, for float data.
        /// </summary>
        static ComputeBuffer _temporaryBufferFloat = null;

        /// <summary>
        /// Valid only after InitializeIndirect. It is bound to both an index buffer and a value
        /// buffer in each pass.
        /// </summary>
        static ComputeKernel _bitonicSortIndirect;

        /// <summary>
        /// Padded copies for sorts recorded into a command buffer, one per padded length and shared by
        /// the sorts of that length, whose recorded commands run in order. They are used only when the
        /// command buffer executes, so they stay alive until Clear.
        /// </summary>
        static readonly Dictionary<int, ComputeBuffer> _recordedCopyBuffers = new Dictionary<int, ComputeBuffer>();

        /// <summary>
        /// Init must be called before sorting calls.
        /// Init can be called for multiple types(uint,int,float), but only one has to be sorted, no mixes allowed.
        /// </summary>
        /// <param name="dataType"> uint,int,float </param>
        public static bool Initialize(Type dataType)
        {
            // The shader loads on the first Initialize for any type. If the asset is missing, the
            // whole call fails before any kernel lookup.
            if(_bitonicSortShader == null && !InitializeComputeShader())
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Can't initialize, no compute shader at : {BitonicSortShaderPath}");
                return false;
            }

            // Starts true so that a type that is already initialized returns success without
            // redoing any work.
            bool success = true;

            // The type is compared exactly, so any element type other than these three, for
            // example double or long, is rejected.
            if (dataType.Equals(typeof(uint)))
            {
                if(!IsInitializedUInt()) success = InitializeUInt();
            }
            else if(dataType.Equals(typeof(int)))
            {
                if(!IsInitializedInt()) success = InitializeInt();
            }
            else if(dataType.Equals(typeof(float)))
            {
                if(!IsInitializedFloat()) success = InitializeFloat();
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Can't initialize, {dataType.Name} is not supported !");
                return false;
            }

            // Reaching here with false means the shader loaded but at least one of this type's
            // three kernels was not found in it.
            if(!success) IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Can't initialize, not the good compute shader at : {BitonicSortShaderPath}");

            return success;
        }

        /// <summary>
        /// Init must be called before indirect sorting calls
        /// </summary>
        public static bool InitializeIndirect()
        {
            // Uses the same lazy load as Initialize, so either entry point can be called first.
            if (_bitonicSortShader == null && !InitializeComputeShader())
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Can't initialize, no compute shader at : {BitonicSortShaderPath}");
                return false;
            }

            // Runs again when either the indirect kernel or the uint set is missing, for example
            // after Clear(typeof(uint)) has released the uint kernels and scratch buffer.
            if (!IsInitializedIndirect())
            {
                _bitonicSortIndirect = ComputeKernel.TryCreate(_bitonicSortShader, BitonicSortIndirectName);

                // Indirect sorting depends on the uint transpose kernel and the uint scratch
                // buffer, so this also initializes uint. Once it succeeds, direct uint sorting
                // works too.
                if (!ComputeKernel.IsValid(in _bitonicSortIndirect) || !InitializeUInt())
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Can't initialize, not the good compute shader at : {BitonicSortShaderPath}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Check if possible to sort datatype
        /// </summary>
        public static bool IsInitialized(Type dataType)
        {
            var success = true;

            if (dataType.Equals(typeof(uint)))
            {
                success = IsInitializedUInt(); 
            }
            else if (dataType.Equals(typeof(int)))
            {
                success = IsInitializedInt();
            }
            else if (dataType.Equals(typeof(float)))
            {
                success = IsInitializedFloat();
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"{dataType.Name} is not supported !");
                return false;
            }

            // Both the type's kernels and a loaded shader are required. An unsupported type has
            // already returned false above.
            return success && IsInitializedComputeShader();
        }

        /// <summary>
        /// Check if possible to sort indirectly
        /// </summary>
        public static bool IsInitializedIndirect()
        {
            // Requires the uint set because BitonicSortIndirect transposes with the uint kernel
            // into the uint scratch buffer.
            return IsInitializedUInt() && ComputeKernel.IsValid(in _bitonicSortIndirect);
        }

        /// <summary>
        /// Free memory allocated by the Init function for a given datatype
        /// </summary>
        public static void Clear(Type dataType)
        {
            // Only the kernels and scratch buffer of the named type are released; other types stay
            // usable.
            if (dataType.Equals(typeof(uint)))
            {
                ClearUInt();
            }
            else if (dataType.Equals(typeof(int)))
            {
                ClearInt();
            }
            else if (dataType.Equals(typeof(float)))
            {
                ClearFloat();
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"{dataType.Name} is not supported !");
                return;
            }

            // The recorded copy buffers are keyed by length only, so clearing any one type
            // releases all of them. Clear only after every command buffer that used them has
            // executed.
            foreach (var copyBuffer in _recordedCopyBuffers.Values) copyBuffer.Release();
            _recordedCopyBuffers.Clear();
        }

        /// <summary>
        /// Free memory allocated by the indirect Init function
        /// </summary>
        public static void ClearIndirect()
        {
            // This also releases the uint kernels and scratch buffer, so direct uint sorting needs
            // Initialize(typeof(uint)) again afterwards.
            ClearUInt();
            ComputeKernel.Dispose(ref _bitonicSortIndirect);
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Check if the number is a power of two and 
        /// between MinElementsCount(8192) and MaxElementsCount(262144)
        /// </summary>
        public static bool IsAGoodSize(int num)
        {
            // num is compared against uint constants, so both sides widen to long and a negative
            // num simply fails. Example: 8192 and 65536 pass; 8191, 12000 and 524288 fail.
            return num >= MinElementsCount && num <= MaxElementsCount && Mathf.IsPowerOfTwo(num);
        }

        /// <summary>
        /// Return a good size for sorting
        /// </summary>
        public static int NextGoodSize(int num)
        {
            // Above 262144 no padded size fits the scratch buffer, so -1 tells the callers to give
            // up.
            if (num < 0 || num > MaxElementsCount)
            {
                return -1;
            }

            // Max with 1 keeps the start value at least 1, so the doubling loop below always ends.
            // Mathf.NextPowerOfTwo leaves a value that is already a power of two unchanged.
            var nextPowerOfTwo = Mathf.Max(Mathf.NextPowerOfTwo(num), 1);

            // Examples: 5000 rounds to 8192 with no doubling; 10000 rounds to 16384; 0 becomes 1
            // and reaches 8192 after 13 doublings.
            while(nextPowerOfTwo < MinElementsCount)
            {
                nextPowerOfTwo *= 2;
            }

            return nextPowerOfTwo;
        }
        #endregion

        #region Direct
        /// <summary>
        /// Sort a given array
        /// </summary>
        /// <param name="array"> uint, int, float[] </param>
        /// <param name="ascending"> default ascending </param>
        /// <param name="command"> command buffer </param>
        public static void Sort(Array array, bool ascending = true, CommandBuffer command = null)
        {
            // Only uint[], int[] and float[] get past IsInitialized, which logs and rejects any
            // other element type.
            var dataType = array.GetType().GetElementType();

            if(!IsInitialized(dataType))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Initialize before the first use !");
                return;
            }

            // All three supported types are four bytes, so the stride is 4 whichever branch runs.
            var componentSize = -1;

            if (dataType.Equals(typeof(uint)))
            {
                componentSize = sizeof(uint);
            }
            else if (dataType.Equals(typeof(int)))
            {
                componentSize = sizeof(int);
            }
            else if(dataType.Equals(typeof(float)))
            {
                componentSize = sizeof(float);
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"{dataType.Name} is not supported !");
                return;
            }

            var count = array.Length;

            // effectiveArray stays the caller's array when its length already fits, so no extra
            // managed copy is made in that case.
            var effectiveArray = array;

            //Extends, copy and fill missing
            if (!IsAGoodSize(count))
            {
                // Example: a length of 10000 becomes 16384, which is 10000 real values followed by
                // 6384 fill values.
                count = NextGoodSize(count);

                if (count == -1)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Length of the array to sort is over {MaxElementsCount} it can't be sorted.");
                    return;
                }

                IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(BitonicGPUSort), $"Length of the array to sort is not between {MinElementsCount} and {MaxElementsCount} or a power of two. " +
                    $"A copy is processed, try to adapt the array length or to use a CPU sorting system.");

                // Array.CreateInstance allocates the padded array. CopyTo puts the caller's values
                // first and leaves the tail for the fill call below.
                effectiveArray = Array.CreateInstance(dataType, count);

                array.CopyTo(effectiveArray, 0);

                // The tail gets the type's maximum value, so an ascending sort moves it to the end
                // and a descending sort moves it to the front.
                if(dataType.Equals(typeof(uint)))
                {
                    FillArrayUInt((uint[])effectiveArray, array.Length);
                }
                else if(dataType.Equals(typeof(int)))
                {
                    FillArrayInt((int[])effectiveArray, array.Length);
                }
                else if(dataType.Equals(typeof(float)))
                {
                    FillArrayFloat((float[])effectiveArray, array.Length);
                }
                else
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"{dataType.Name} is not supported !");
                    return;
                }
            }

            // A new GPU buffer is made for each call. RunBitonicSort gets null as its command
            // buffer here, so every pass is dispatched immediately and the data is ready when
            // GetData reads it.
            ComputeBuffer effectiveBuffer = new ComputeBuffer(count, componentSize) { name = "BitonicEffectiveBuffer" };
            effectiveBuffer.SetData(effectiveArray);

            // Example: 10000 values padded to 16384 and sorted descending leave the 6384 fill
            // values at indices 0 to 6383, so the read below starts at 16384 - 10000 = 6384.
            RunBitonicSort(effectiveBuffer, dataType, ascending, null);

            // GetData fills only array.Length elements, read from the start of the buffer when
            // ascending and from its end when descending, so the padding is dropped.
            effectiveBuffer.GetData(array, 0, ascending ? 0 : count - array.Length, array.Length);
            // Release frees the GPU memory now instead of leaving it to finalization.
            effectiveBuffer.Release();
        }

        /// <summary>
        /// Sort a given compute buffer
        /// </summary>
        /// <param name="buffer"> compute buffer to sort </param>
        /// <param name="dataType"> uint, int, float </param>
        /// <param name="ascending"> default ascending </param>
        /// <param name="command"> command buffer </param>
        public static void Sort(ComputeBuffer buffer, Type dataType, bool ascending = true, CommandBuffer command = null)
        {
            if(!IsInitialized(dataType))
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Initialize before the first use !");
                return;
            }

            ComputeBuffer effectiveBuffer = buffer;

            // needCopy is kept so that the copy back after sorting runs only when a padded buffer
            // was used.
            var needCopy = !IsAGoodSize(buffer.count);

            //Extends and copy compute buffer
            if (needCopy)
            {
                // Same rounding as for arrays: for example, a buffer of 3000 elements is sorted
                // inside an 8192-element copy.
                var count = NextGoodSize(buffer.count);

                if (count == -1)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Length of the compute buffer to sort is over {MaxElementsCount} it can't be sorted.");
                    return;
                }

                IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(BitonicGPUSort), $"Length of the compute buffer to sort is not between {MinElementsCount} and {MaxElementsCount} or a power of two. " +
                    $"A copy is processed, try to adapt the compute buffer length or to use a CPU sorting system.");

                // Without a command buffer this buffer is released at the end of the call. The
                // CopyBuffer call below pads it past buffer.count with the bound fill value.
                if (command == null) effectiveBuffer = CreateComputeBuffer(count, dataType);
                else if (!_recordedCopyBuffers.TryGetValue(count, out effectiveBuffer)) _recordedCopyBuffers[count] = effectiveBuffer = CreateComputeBuffer(count, dataType);

                // CopyBuffer passes buffer.count as the source size and dispatches over the padded
                // length.
                CopyBuffer(buffer, effectiveBuffer, dataType, command);
            }

            // With a command buffer, the passes are only recorded here and run when the caller
            // executes that buffer, so the data stays unsorted until then.
            RunBitonicSort(effectiveBuffer, dataType, ascending, command);

            //Get Back data to the initial buffer
            if (needCopy)
            {
                // Runs the same copy kernel in the other direction, with the padded length as the
                // source size and the caller's buffer as the target.
                CopyBuffer(effectiveBuffer, buffer, dataType, command);

                // Recorded copies still read effectiveBuffer when the command buffer runs later.
                // So only the immediate path releases it here; recorded copies stay in
                // _recordedCopyBuffers until Clear.
                if (command == null) effectiveBuffer.Release();
            }
        }
        #endregion

        #region Indirect
        /// <summary>
        /// Sort an index array comparing a given value array
        /// </summary>
        /// <param name="indexArray"> Values of this array will be sorted </param>
        /// <param name="valueArray"> Values of this array are studied </param>
        /// <param name="ascending"> default ascending </param>
        /// <param name="command"> command buffer </param>
        public static void SortIndirect(uint[] indexArray, float[] valueArray, bool ascending = true, CommandBuffer command = null)
        {
            // Indirect setup must have run first; the direct Initialize for uint alone is not
            // enough.
            if(!IsInitializedIndirect())
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Initialize before the first use !");
                return;
            }

            // Both arrays are uploaded as they are, with no padding or size check. The index
            // length feeds straight into the pass counts in BitonicSortIndirect, and the value
            // array may have a different length.
            ComputeBuffer indexBuffer = new ComputeBuffer(indexArray.Length, sizeof(uint)) { name = "BitonicIndexBuffer" };
            indexBuffer.SetData(indexArray);
            ComputeBuffer valueBuffer = new ComputeBuffer(valueArray.Length, sizeof(float)) { name = "BitonicValueBuffer" };
            valueBuffer.SetData(valueArray);

            // Runs immediately. Only the new index order is read back, and valueArray is left as
            // it was.
            BitonicSortIndirect(indexBuffer, valueBuffer, ascending, null);

            indexBuffer.GetData(indexArray);
            indexBuffer.Release();
            valueBuffer.Release();
        }

        /// <summary>
        /// Sort an index array comparing a given value array
        /// Can be used to sort in place, but different buffer of the same size are strongly advice
        /// </summary>
        /// <param name="indexBuffer"> Items of this buffer will be sorted </param>
        /// <param name="valueBuffer"> Items of this buffer are studied </param>
        /// <param name="ascending"> default ascending </param>
        /// <param name="command"> command buffer </param>
        public static void SortIndirect(ComputeBuffer indexBuffer, ComputeBuffer valueBuffer, bool ascending = true, CommandBuffer command = null)
        {
            if(!IsInitializedIndirect())
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(BitonicGPUSort), $"Initialize before the first use !");
                return;
            }

            // The caller's buffers are used directly: indexBuffer is reordered on the GPU, and its
            // count sets the pass sizes.
            BitonicSortIndirect(indexBuffer, valueBuffer, ascending, command);
        }
        #endregion

        #region Datatypes
        #region UINT
        /// <summary>
        /// Kernel lookups run again on each call while the type is not initialized. The scratch
        /// buffer is allocated only when it is absent, so a retry does not allocate it twice.
        /// </summary>
        static bool InitializeUInt()
        {
            if (IsInitializedUInt()) return true;

            _bitonicSortUInt = ComputeKernel.TryCreate(_bitonicSortShader, BitonicSortUIntName);
            _matrixTransposeUInt = ComputeKernel.TryCreate(_bitonicSortShader, MatrixTransposeUIntName);
            _copyBufferUInt = ComputeKernel.TryCreate(_bitonicSortShader, CopyUIntName);

            // The scratch buffer is allocated only once all three kernels exist, so a shader that
            // lacks one of them leaves no GPU memory behind.
            if (ComputeKernel.IsValid(in _bitonicSortUInt) && ComputeKernel.IsValid(in _matrixTransposeUInt) && ComputeKernel.IsValid(in _copyBufferUInt))
            {
                if (_temporaryBufferUInt == null)
                {
                    // 262144 uints take 1 MiB of GPU memory, held until ClearUInt.
                    _temporaryBufferUInt = new ComputeBuffer((int)MaxElementsCount, sizeof(uint))
                    {
                        name = "_temporaryBufferUInt"
                    };
                }

                return true;
            }

            return false;
        }

        static bool IsInitializedUInt()
        {
            // The scratch buffer check comes first. It is the field that SafeReleaseComputeBuffer
            // nulls, which makes this return false after ClearUInt.
            return _temporaryBufferUInt != null && ComputeKernel.IsValid(in _bitonicSortUInt) && ComputeKernel.IsValid(in _matrixTransposeUInt) && ComputeKernel.IsValid(in _copyBufferUInt);
        }

        static void ClearUInt()
        {
            ComputeKernel.Dispose(ref _bitonicSortUInt);
            ComputeKernel.Dispose(ref _matrixTransposeUInt);
            ComputeKernel.Dispose(ref _copyBufferUInt);

            // Nulling this field through ref is what lets a later InitializeUInt allocate a new
            // buffer.
            SafeReleaseComputeBuffer(ref _temporaryBufferUInt);
        }

        /// <summary>
        /// With a command buffer the parameters are recorded, so they take effect in order just
        /// before the recorded dispatch. Without one they are set on the shader at once.
        /// </summary>
        static void BindCopyUInt(ComputeBuffer from, ComputeBuffer to, CommandBuffer command = null)
        {
            if (command != null)
            {
                command.SetComputeBufferParam(_bitonicSortShader, _copyBufferUInt.Index, Uniforms.FromUInt, from);
                command.SetComputeBufferParam(_bitonicSortShader, _copyBufferUInt.Index, Uniforms.ToUInt, to);
                // SetComputeIntParam only takes an int, so uint.MaxValue is passed as its bit
                // pattern, which is -1 as an int. unchecked is needed because converting that
                // constant to int would otherwise not compile.
                command.SetComputeIntParam(_bitonicSortShader, Uniforms.FillValueUInt, unchecked((int)uint.MaxValue));
            }
            else
            {
                _bitonicSortShader.SetBuffer(_copyBufferUInt.Index, Uniforms.FromUInt, from);
                _bitonicSortShader.SetBuffer(_copyBufferUInt.Index, Uniforms.ToUInt, to);
                _bitonicSortShader.SetInt(Uniforms.FillValueUInt, unchecked((int)uint.MaxValue));
            }
        }

        /// <summary>
        /// Writes uint.MaxValue from fromIndex to the end. Callers pass the original length, so
        /// only the padding changes.
        /// </summary>
        static void FillArrayUInt(uint[] array, int fromIndex)
        {
            for (int i = fromIndex; i < array.Length; i++)
            {
                array[i] = uint.MaxValue;
            }
        }
        #endregion

        #region INT
        /// <summary>
        /// Mirrors InitializeUInt for int data, with its own three kernels and its own 1 MiB
        /// scratch buffer.
        /// </summary>
        static bool InitializeInt()
        {
            if (IsInitializedInt()) return true;

            _bitonicSortInt = ComputeKernel.TryCreate(_bitonicSortShader, BitonicSortIntName);
            _matrixTransposeInt = ComputeKernel.TryCreate(_bitonicSortShader, MatrixTransposeIntName);
            _copyBufferInt = ComputeKernel.TryCreate(_bitonicSortShader, CopyIntName);

            if (ComputeKernel.IsValid(in _bitonicSortInt) && ComputeKernel.IsValid(in _matrixTransposeInt) && ComputeKernel.IsValid(in _copyBufferInt))
            {
                if (_temporaryBufferInt == null)
                {
                    _temporaryBufferInt = new ComputeBuffer((int)MaxElementsCount, sizeof(int))
                    {
                        name = "_temporaryBufferInt"
                    };
                }

                return true;
            }

            return false;
        }

        static bool IsInitializedInt()
        {
            return _temporaryBufferInt != null && ComputeKernel.IsValid(in _bitonicSortInt) && ComputeKernel.IsValid(in _matrixTransposeInt) && ComputeKernel.IsValid(in _copyBufferInt);
        }

        static void ClearInt()
        {
            ComputeKernel.Dispose(ref _bitonicSortInt);
            ComputeKernel.Dispose(ref _matrixTransposeInt);
            ComputeKernel.Dispose(ref _copyBufferInt);

            SafeReleaseComputeBuffer(ref _temporaryBufferInt);
        }

        static void BindCopyInt(ComputeBuffer from, ComputeBuffer to, CommandBuffer command = null)
        {
            if (command != null)
            {
                command.SetComputeBufferParam(_bitonicSortShader, _copyBufferInt.Index, Uniforms.FromInt, from);
                command.SetComputeBufferParam(_bitonicSortShader, _copyBufferInt.Index, Uniforms.ToInt, to);
                // int.MaxValue is the largest int, so in an ascending sort the padding lands after
                // every real value.
                command.SetComputeIntParam(_bitonicSortShader, Uniforms.FillValueInt, int.MaxValue);
            }
            else
            {
                _bitonicSortShader.SetBuffer(_copyBufferInt.Index, Uniforms.FromInt, from);
                _bitonicSortShader.SetBuffer(_copyBufferInt.Index, Uniforms.ToInt, to);
                _bitonicSortShader.SetInt(Uniforms.FillValueInt, int.MaxValue);
            }
        }

        /// <summary>
        /// Same padding rule as FillArrayUInt, with int.MaxValue as the fill value.
        /// </summary>
        static void FillArrayInt(int[] array, int fromIndex)
        {
            for (int i = fromIndex; i < array.Length; i++)
            {
                array[i] = int.MaxValue;
            }
        }
        #endregion

        #region FLOAT
        /// <summary>
        /// Mirrors InitializeUInt for float data, with its own three kernels and its own scratch
        /// buffer.
        /// </summary>
        static bool InitializeFloat()
        {
            if (IsInitializedFloat()) return true;

            _bitonicSortFloat = ComputeKernel.TryCreate(_bitonicSortShader, BitonicSortFloatName);
            _matrixTransposeFloat = ComputeKernel.TryCreate(_bitonicSortShader, MatrixTransposeFloatName);
            _copyBufferFloat = ComputeKernel.TryCreate(_bitonicSortShader, CopyFloatName);

            if (ComputeKernel.IsValid(in _bitonicSortFloat) && ComputeKernel.IsValid(in _matrixTransposeFloat) && ComputeKernel.IsValid(in _copyBufferFloat))
            {
                if (_temporaryBufferFloat == null)
                {
                    _temporaryBufferFloat = new ComputeBuffer((int)MaxElementsCount, sizeof(float))
                    {
                        name = "_temporaryBufferFloat"
                    };
                }

                return true;
            }

            return false;
        }

        static bool IsInitializedFloat()
        {
            return _temporaryBufferFloat != null && ComputeKernel.IsValid(in _bitonicSortFloat) && ComputeKernel.IsValid(in _matrixTransposeFloat) && ComputeKernel.IsValid(in _copyBufferFloat);
        }

        static void ClearFloat()
        {
            ComputeKernel.Dispose(ref _bitonicSortFloat);
            ComputeKernel.Dispose(ref _matrixTransposeFloat);
            ComputeKernel.Dispose(ref _copyBufferFloat);

            SafeReleaseComputeBuffer(ref _temporaryBufferFloat);
        }

        static void BindCopyFloat(ComputeBuffer from, ComputeBuffer to, CommandBuffer command = null)
        {
            if (command != null)
            {
                command.SetComputeBufferParam(_bitonicSortShader, _copyBufferFloat.Index, Uniforms.FromFloat, from);
                command.SetComputeBufferParam(_bitonicSortShader, _copyBufferFloat.Index, Uniforms.ToFloat, to);
                // float.MaxValue, the largest finite float, is the padding value for float data.
                command.SetComputeFloatParam(_bitonicSortShader, Uniforms.FillValueFloat, float.MaxValue);
            }
            else
            {
                _bitonicSortShader.SetBuffer(_copyBufferFloat.Index, Uniforms.FromFloat, from);
                _bitonicSortShader.SetBuffer(_copyBufferFloat.Index, Uniforms.ToFloat, to);
                _bitonicSortShader.SetFloat(Uniforms.FillValueFloat, float.MaxValue);
            }
        }

        static void FillArrayFloat(float[] array, int fromIndex)
        {
            for (int i = fromIndex; i < array.Length; i++)
            {
                array[i] = float.MaxValue;
            }
        }
        #endregion

        #region ComputeShader
        static bool InitializeComputeShader()
        {
            // Resources.Load returns null when the asset is missing or is not a ComputeShader, and
            // IsInitializedComputeShader then reports false.
            _bitonicSortShader = Resources.Load<ComputeShader>(BitonicSortShaderPath);
            return IsInitializedComputeShader();
        }

        static bool IsInitializedComputeShader()
        {
            return _bitonicSortShader != null;
        }

        static void SafeReleaseComputeBuffer(ref ComputeBuffer buffer)
        {
            // Calling this twice does no harm, because the second call sees null and only assigns
            // null again.
            if (buffer != null) buffer.Release();
            buffer = null;
        }
        #endregion

        #region Utilities
        /// <summary>
        /// All three branches build a buffer with the same four-byte stride. An unsupported type
        /// yields null.
        /// </summary>
        static ComputeBuffer CreateComputeBuffer(int size, Type dataType)
        {
            if (dataType.Equals(typeof(uint)))
            {
                return new ComputeBuffer(size, sizeof(uint)) { name = "BitonicSortBuffer" };
            }
            else if (dataType.Equals(typeof(int)))
            {
                return new ComputeBuffer(size, sizeof(int)) { name = "BitonicSortBuffer" };
            }
            else if (dataType.Equals(typeof(float)))
            {
                return new ComputeBuffer(size, sizeof(float)) { name = "BitonicSortBuffer" };
            }

            return null;
        }

        /// <summary>
        /// Sets the source length first, then binds the type's buffers and fill value, then
        /// dispatches the copy kernel over to.count elements. With a command buffer, that order
        /// makes each parameter precede the dispatch.
        /// </summary>
        static void CopyBuffer(ComputeBuffer from, ComputeBuffer to, Type dataType, CommandBuffer command = null)
        {
            if (command != null) command.SetComputeIntParam(_bitonicSortShader, Uniforms.CopyFromBufferSize, from.count);
            else _bitonicSortShader.SetInt(Uniforms.CopyFromBufferSize, from.count);

            ComputeKernel copyKernel = default;

            if (dataType.Equals(typeof(uint)))
            {
                BindCopyUInt(from, to, command);
                copyKernel = _copyBufferUInt;
            }
            else if (dataType.Equals(typeof(int)))
            {
                BindCopyInt(from, to, command);
                copyKernel = _copyBufferInt;
            }
            else if (dataType.Equals(typeof(float)))
            {
                BindCopyFloat(from, to, command);
                copyKernel = _copyBufferFloat;
            }
            else return;

            if (command != null)
            {
                // The dispatch size follows the target length, so the padded tail is covered when
                // copying into a larger buffer.
                copyKernel.CeilDispatch(command, to.count, 1, 1);
            }
            else
            {
                copyKernel.CeilDispatch(to.count, 1, 1);
            }
        }

        /// <summary>
        /// Selects the uniform IDs, scratch buffer and kernels for the element type, then hands
        /// them to BitonicSort. An unsupported type returns without sorting.
        /// </summary>
        static void RunBitonicSort(ComputeBuffer effectiveBuffer, Type dataType, bool ascending = true, CommandBuffer command = null)
        {
            int inputID;
            int dataID;
            ComputeBuffer temporaryBuffer;
            ComputeKernel bitonicSort;
            ComputeKernel matrixTranspose;

            if (dataType.Equals(typeof(uint)))
            {
                inputID = Uniforms.InputUInt;
                dataID = Uniforms.DataUInt;
                temporaryBuffer = _temporaryBufferUInt;
                bitonicSort = _bitonicSortUInt;
                matrixTranspose = _matrixTransposeUInt;
            }
            else if (dataType.Equals(typeof(int)))
            {
                inputID = Uniforms.InputInt;
                dataID = Uniforms.DataInt;
                temporaryBuffer = _temporaryBufferInt;
                bitonicSort = _bitonicSortInt;
                matrixTranspose = _matrixTransposeInt;
            }
            else if (dataType.Equals(typeof(float)))
            {
                inputID = Uniforms.InputFloat;
                dataID = Uniforms.DataFloat;
                temporaryBuffer = _temporaryBufferFloat;
                bitonicSort = _bitonicSortFloat;
                matrixTranspose = _matrixTransposeFloat;
            }
            else return;

            BitonicSort(effectiveBuffer, temporaryBuffer, inputID, dataID, bitonicSort, matrixTranspose, ascending, command);
        }

        /// <summary>
        /// Treats the N elements as a matrix 512 wide with N / 512 rows. Levels 2 to 512 need row
        /// passes only. Each larger level runs four dispatches: transpose, column pass, transpose
        /// back, row pass. Example N = 8192: 16 rows, 9 row passes, then levels 1024, 2048, 4096
        /// and 8192, which is 4 rounds of four dispatches.
        /// </summary>
        static void BitonicSort(ComputeBuffer elementsBuffer, ComputeBuffer temporaryBuffer, int inputID, int dataID, ComputeKernel bitonicSort, ComputeKernel matrixTranspose, bool ascending = true, CommandBuffer command = null)
        {
            // Sort pads first, so the count here is a power of two between 8192 and 262144, and N
            // / 512 has no remainder.
            uint numElements = (uint)elementsBuffer.count;
            uint width = BitonicBlockSize;
            // height ranges from 16 at 8192 elements to 512 at 262144. The transpose dispatch
            // divides it by 16, so 16 is the smallest height that still launches a group.
            uint height = numElements / BitonicBlockSize;

            //Sort the data
            //First sort the rows for the levels <= to the block size
            for (uint level = 2; level <= BitonicBlockSize; level <<= 1)
            {
                // Given SetConstants' parameter order, this sets _Width to height and _Height to
                // width. Level and mask are equal in this phase.
                SetConstants(level, level, height, width, command);

                if(command != null)
                {
                    // _Ascending is 1 or -1 and is set again before every dispatch, since other
                    // sorts may have changed it on the shared shader.
                    command.SetComputeIntParam(_bitonicSortShader, Uniforms.Ascending, ascending ? 1 : -1);
                    command.SetComputeBufferParam(_bitonicSortShader, bitonicSort.Index, dataID, elementsBuffer);
                    // One group per 512-element row, so 8192 elements give 16 groups.
                    bitonicSort.Dispatch(command, (int)(numElements / BitonicBlockSize), 1, 1);
                }
                else
                {
                    _bitonicSortShader.SetInt(Uniforms.Ascending, ascending ? 1 : -1);
                    _bitonicSortShader.SetBuffer(bitonicSort.Index, dataID, elementsBuffer);
                    bitonicSort.Dispatch((int)(numElements / BitonicBlockSize), 1, 1);
                }
            }

            //Then sort the rows and columns for the levels > than the block size
            //Transpose. Sort the Columns. Transpose. Sort the Rows.
            for (uint level = (BitonicBlockSize << 1); level <= numElements; level <<= 1)
            {
                // For level < N, level & ~N equals level, so both values are level / 512; at level
                // == N the mask becomes 0. Example N = 8192: level 1024 gives 2 and 2, and level
                // 8192 gives 16 and 0.
                SetConstants(level / BitonicBlockSize, (level & ~numElements) / BitonicBlockSize, width, height, command);

                //Transpose the data from buffer 1 into buffer 2
                if(command != null)
                {
                    command.SetComputeBufferParam(_bitonicSortShader, matrixTranspose.Index, inputID, elementsBuffer);
                    // The transpose writes into the scratch buffer, not in place, so the column
                    // pass below must bind the scratch buffer as its data.
                    command.SetComputeBufferParam(_bitonicSortShader, matrixTranspose.Index, dataID, temporaryBuffer);
                    // Groups span 16 elements on each axis: 512 / 16 = 32 by height / 16, for
                    // example 32 x 1 groups at 8192 elements.
                    matrixTranspose.Dispatch(command, (int)(width / TransposeBlockSize), (int)(height / TransposeBlockSize), 1);
                }
                else
                {
                    _bitonicSortShader.SetBuffer(matrixTranspose.Index, inputID, elementsBuffer);
                    _bitonicSortShader.SetBuffer(matrixTranspose.Index, dataID, temporaryBuffer);
                    matrixTranspose.Dispatch((int)(width / TransposeBlockSize), (int)(height / TransposeBlockSize), 1);
                }

                //Sort the transposed column data
                if(command != null)
                {
                    command.SetComputeIntParam(_bitonicSortShader, Uniforms.Ascending, ascending ? 1 : -1);
                    command.SetComputeBufferParam(_bitonicSortShader, bitonicSort.Index, dataID, temporaryBuffer);
                    bitonicSort.Dispatch(command, (int)(numElements / BitonicBlockSize), 1, 1);
                }
                else
                {
                    _bitonicSortShader.SetInt(Uniforms.Ascending, ascending ? 1 : -1);
                    _bitonicSortShader.SetBuffer(bitonicSort.Index, dataID, temporaryBuffer);
                    bitonicSort.Dispatch((int)(numElements / BitonicBlockSize), 1, 1);
                }

                // Before the transpose back and the row pass, this sets _Level to 512 and
                // _LevelMask to the current level, with _Width = height and _Height = 512.
                SetConstants(BitonicBlockSize, level, height, width, command);

                //Transpose the data from buffer 2 back into buffer 1
                if (command != null)
                {
                    command.SetComputeBufferParam(_bitonicSortShader, matrixTranspose.Index, inputID, temporaryBuffer);
                    command.SetComputeBufferParam(_bitonicSortShader, matrixTranspose.Index, dataID, elementsBuffer);
                    // The axes are swapped relative to the first transpose, for example 1 x 32
                    // groups at 8192 elements, which brings the row layout back into the caller's
                    // buffer.
                    matrixTranspose.Dispatch(command, (int)(height / TransposeBlockSize), (int)(width / TransposeBlockSize), 1);
                }
                else
                {
                    _bitonicSortShader.SetBuffer(matrixTranspose.Index, inputID, temporaryBuffer);
                    _bitonicSortShader.SetBuffer(matrixTranspose.Index, dataID, elementsBuffer);
                    matrixTranspose.Dispatch((int)(height / TransposeBlockSize), (int)(width / TransposeBlockSize), 1);
                }

                //Sort the row data
                if(command != null)
                {
                    command.SetComputeIntParam(_bitonicSortShader, Uniforms.Ascending, ascending ? 1 : -1);
                    command.SetComputeBufferParam(_bitonicSortShader, bitonicSort.Index, dataID, elementsBuffer);
                    bitonicSort.Dispatch(command, (int)(numElements / BitonicBlockSize), 1, 1);
                }
                else
                {
                    _bitonicSortShader.SetInt(Uniforms.Ascending, ascending ? 1 : -1);
                    _bitonicSortShader.SetBuffer(bitonicSort.Index, dataID, elementsBuffer);
                    bitonicSort.Dispatch((int)(numElements / BitonicBlockSize), 1, 1);
                }
            }
        }

        /// <summary>
        /// Uses the same pass schedule as BitonicSort, but each pass reorders the uint index buffer
        /// with the value buffer bound alongside. Only the indices go through the uint scratch
        /// buffer; the value buffer is never transposed.
        /// </summary>
        static void BitonicSortIndirect(ComputeBuffer indexBuffer, ComputeBuffer valueBuffer, bool ascending = true, CommandBuffer command = null)
        {
            // The index count alone sets N, and nothing here pads or checks it.
            uint numElements = (uint)indexBuffer.count;
            uint width = BitonicBlockSize;
            uint height = numElements / BitonicBlockSize;

            //Sort the data
            //First sort the rows for the levels <= to the block size
            for (uint level = 2; level <= BitonicBlockSize; level <<= 1)
            {
                SetConstants(level, level, height, width, command);

                if(command != null)
                {
                    command.SetComputeIntParam(_bitonicSortShader, Uniforms.Ascending, ascending ? 1 : -1);
                    command.SetComputeBufferParam(_bitonicSortShader, _bitonicSortIndirect.Index, Uniforms.DataIndex, indexBuffer);
                    command.SetComputeBufferParam(_bitonicSortShader, _bitonicSortIndirect.Index, Uniforms.DataValue, valueBuffer);
                    // Dispatches through CommandBuffer.DispatchCompute with the kernel index
                    // instead of the ComputeKernel helpers used by the direct path.
                    command.DispatchCompute(_bitonicSortShader, _bitonicSortIndirect.Index, (int)(numElements / BitonicBlockSize), 1, 1);
                }
                else
                {
                    _bitonicSortShader.SetInt(Uniforms.Ascending, ascending ? 1 : -1);
                    _bitonicSortShader.SetBuffer(_bitonicSortIndirect.Index, Uniforms.DataIndex, indexBuffer);
                    _bitonicSortShader.SetBuffer(_bitonicSortIndirect.Index, Uniforms.DataValue, valueBuffer);
                    _bitonicSortShader.Dispatch(_bitonicSortIndirect.Index, (int)(numElements / BitonicBlockSize), 1, 1);
                }
            }

            //Then sort the rows and columns for the levels > than the block size
            //Transpose. Sort the Columns. Transpose. Sort the Rows.
            for (uint level = (BitonicBlockSize << 1); level <= numElements; level <<= 1)
            {
                SetConstants(level / BitonicBlockSize, (level & ~numElements) / BitonicBlockSize, width, height, command);

                //Transpose the indexes buffer
                if(command != null)
                {
                    command.SetComputeBufferParam(_bitonicSortShader, _matrixTransposeUInt.Index, Uniforms.InputUInt, indexBuffer);
                    // _temporaryBufferUInt is shared with direct uint sorts.
                    command.SetComputeBufferParam(_bitonicSortShader, _matrixTransposeUInt.Index, Uniforms.DataUInt, _temporaryBufferUInt);
                    command.DispatchCompute(_bitonicSortShader, _matrixTransposeUInt.Index, (int)(width / TransposeBlockSize), (int)(height / TransposeBlockSize), 1);
                }
                else
                {
                    _bitonicSortShader.SetBuffer(_matrixTransposeUInt.Index, Uniforms.InputUInt, indexBuffer);
                    _bitonicSortShader.SetBuffer(_matrixTransposeUInt.Index, Uniforms.DataUInt, _temporaryBufferUInt);
                    _bitonicSortShader.Dispatch(_matrixTransposeUInt.Index, (int)(width / TransposeBlockSize), (int)(height / TransposeBlockSize), 1);
                }

                //Sort the transposed column indexes buffer
                if(command != null)
                {
                    command.SetComputeIntParam(_bitonicSortShader, Uniforms.Ascending, ascending ? 1 : -1);
                    // Only the indices are in transposed layout here; valueBuffer is bound
                    // unchanged.
                    command.SetComputeBufferParam(_bitonicSortShader, _bitonicSortIndirect.Index, Uniforms.DataIndex, _temporaryBufferUInt);
                    command.SetComputeBufferParam(_bitonicSortShader, _bitonicSortIndirect.Index, Uniforms.DataValue, valueBuffer);
                    command.DispatchCompute(_bitonicSortShader, _bitonicSortIndirect.Index, (int)(numElements / BitonicBlockSize), 1, 1);
                }
                else
                {
                    _bitonicSortShader.SetInt(Uniforms.Ascending, ascending ? 1 : -1);
                    _bitonicSortShader.SetBuffer(_bitonicSortIndirect.Index, Uniforms.DataIndex, _temporaryBufferUInt);
                    _bitonicSortShader.SetBuffer(_bitonicSortIndirect.Index, Uniforms.DataValue, valueBuffer);
                    _bitonicSortShader.Dispatch(_bitonicSortIndirect.Index, (int)(numElements / BitonicBlockSize), 1, 1);
                }

                // Same constants as in the direct path: level 512, with the mask equal to the
                // current level.
                SetConstants(BitonicBlockSize, level, height, width, command);

                //Transpose the data from buffer 2 back into buffer 1
                if(command != null)
                {
                    command.SetComputeBufferParam(_bitonicSortShader, _matrixTransposeUInt.Index, Uniforms.InputUInt, _temporaryBufferUInt);
                    command.SetComputeBufferParam(_bitonicSortShader, _matrixTransposeUInt.Index, Uniforms.DataUInt, indexBuffer);
                    command.DispatchCompute(_bitonicSortShader, _matrixTransposeUInt.Index, (int)(height / TransposeBlockSize), (int)(width / TransposeBlockSize), 1);
                }
                else
                {
                    _bitonicSortShader.SetBuffer(_matrixTransposeUInt.Index, Uniforms.InputUInt, _temporaryBufferUInt);
                    _bitonicSortShader.SetBuffer(_matrixTransposeUInt.Index, Uniforms.DataUInt, indexBuffer);
                    _bitonicSortShader.Dispatch(_matrixTransposeUInt.Index, (int)(height / TransposeBlockSize), (int)(width / TransposeBlockSize), 1);
                }

                //Sort the row indexes buffer
                if(command != null)
                {
                    command.SetComputeIntParam(_bitonicSortShader, Uniforms.Ascending, ascending ? 1 : -1);
                    command.SetComputeBufferParam(_bitonicSortShader, _bitonicSortIndirect.Index, Uniforms.DataIndex, indexBuffer);
                    command.SetComputeBufferParam(_bitonicSortShader, _bitonicSortIndirect.Index, Uniforms.DataValue, valueBuffer);
                    command.DispatchCompute(_bitonicSortShader, _bitonicSortIndirect.Index, (int)(numElements / BitonicBlockSize), 1, 1);
                }
                else
                {
                    _bitonicSortShader.SetInt(Uniforms.Ascending, ascending ? 1 : -1);
                    _bitonicSortShader.SetBuffer(_bitonicSortIndirect.Index, Uniforms.DataIndex, indexBuffer);
                    _bitonicSortShader.SetBuffer(_bitonicSortIndirect.Index, Uniforms.DataValue, valueBuffer);
                    _bitonicSortShader.Dispatch(_bitonicSortIndirect.Index, (int)(numElements / BitonicBlockSize), 1, 1);
                }
            }
        }
        
        /// <summary>
        /// The parameter order is (level, levelMask, width, height), and callers pass height and
        /// width in swapped positions for the row passes. Check both sides before changing either.
        /// </summary>
        static void SetConstants(uint level, uint levelMask, uint width, uint height, CommandBuffer command = null)
        {
            if (command != null)
            {
                // Values are cast to int because these setters take int. For accepted lengths
                // every value is at most 262144, so the cast cannot overflow.
                command.SetComputeIntParam(_bitonicSortShader, Uniforms.Level, (int)level);
                command.SetComputeIntParam(_bitonicSortShader, Uniforms.LevelMask, (int)levelMask);
                command.SetComputeIntParam(_bitonicSortShader, Uniforms.Width, (int)width);
                command.SetComputeIntParam(_bitonicSortShader, Uniforms.Height, (int)height);
            }
            else
            {
                _bitonicSortShader.SetInt(Uniforms.Level, (int)level);
                _bitonicSortShader.SetInt(Uniforms.LevelMask, (int)levelMask);
                _bitonicSortShader.SetInt(Uniforms.Width, (int)width);
                _bitonicSortShader.SetInt(Uniforms.Height, (int)height);
            }
        }
        #endregion
        #endregion

        #region Shader Uniform ID
        static class Uniforms
        {
            /// <summary>
            /// Property IDs are resolved once by Shader.PropertyToID and reused, so these names
            /// must match the shader's variable names exactly.
            /// </summary>
            public static readonly int Level = Shader.PropertyToID("_Level");
            public static readonly int LevelMask = Shader.PropertyToID("_LevelMask");
            public static readonly int Width = Shader.PropertyToID("_Width");
            public static readonly int Height = Shader.PropertyToID("_Height");
            public static readonly int Ascending = Shader.PropertyToID("_Ascending");

            public static readonly int InputUInt = Shader.PropertyToID("_InputUInt");
            public static readonly int DataUInt = Shader.PropertyToID("_DataUInt");
            public static readonly int FromUInt = Shader.PropertyToID("_FromUInt");
            public static readonly int ToUInt = Shader.PropertyToID("_ToUInt");
            /// <summary>
            /// Holds the padding value that BindCopyUInt sets before each copy.
            /// </summary>
            public static readonly int FillValueUInt = Shader.PropertyToID("_FillValueUInt");

            public static readonly int InputInt = Shader.PropertyToID("_InputInt");
            public static readonly int DataInt = Shader.PropertyToID("_DataInt");
            public static readonly int FromInt = Shader.PropertyToID("_FromInt");
            public static readonly int ToInt = Shader.PropertyToID("_ToInt");
            public static readonly int FillValueInt = Shader.PropertyToID("_FillValueInt");

            public static readonly int InputFloat = Shader.PropertyToID("_InputFloat");
            public static readonly int DataFloat = Shader.PropertyToID("_DataFloat");
            public static readonly int FromFloat = Shader.PropertyToID("_FromFloat");
            public static readonly int ToFloat = Shader.PropertyToID("_ToFloat");
            public static readonly int FillValueFloat = Shader.PropertyToID("_FillValueFloat");

            /// <summary>
            /// Bound only for the indirect kernel: the index buffer being sorted and the value
            /// buffer beside it.
            /// </summary>
            public static readonly int DataIndex = Shader.PropertyToID("_DataIndex");
            public static readonly int DataValue = Shader.PropertyToID("_DataValue");

            /// <summary>
            /// Shared by all three copy kernels. CopyBuffer sets it to the source length before
            /// each dispatch.
            /// </summary>
            public static readonly int CopyFromBufferSize = Shader.PropertyToID("_CopyFromBufferSize");
        }
        #endregion
    }
}
#pragma warning restore CS0414
#pragma warning restore CS0108
