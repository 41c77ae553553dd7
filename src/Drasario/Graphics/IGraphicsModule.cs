/*
 * Base class for render-graph nodes that declare typed inputs and outputs and run over shared
 * GraphicsData slots. Each subclass fills input descriptions and output types, and Create stores
 * the quality tag before calling CreateInternal. Execute first validates the input array against
 * the descriptions and the output array length, then runs ExecuteInternal, or ByPassInternal when
 * the module is disabled or a required input holds no usable value. Values travel through
 * moduleParams.graphicsDataBuffer: the CreateData overloads write them, GetData and GetManagedData
 * read them back, and Destroy hands off to DestroyInternal.
 */
using System.Runtime.InteropServices;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public abstract class IGraphicsModule : ScriptableObject
    {
        /// <summary>
        /// Added to both counts in the constructor and subtracted again in Execute: base(5, 0)
        /// gives InputCount 6 and OutputCount 1, while Execute validates 5 inputs and 0 outputs.
        /// </summary>
        public static readonly int ReservedIndexCount = 1;

        /// <summary>
        /// Execute and Prepare report the first problem found; Success is 0.
        /// </summary>
        public enum ValidationResult
        {
            Success = 0,
            IncorrectInit = 1,
            MissingLink = 2,
            IncorrectType = 3,
            InvalidInput = 4,
            ExecutionFailed = 5,
            ByPassFailed = 6,
            PrepareFailed = 7,
        }

        /// <summary>
        /// Set only by the constructor and serialized with the asset; they include the reserved
        /// slot.
        /// </summary>
        [SerializeField, HideInInspector]
        private int _inputCount;
        [SerializeField, HideInInspector]
        private int _outputCount;
        public int InputCount => _inputCount;
        public int OutputCount => _outputCount;

        [HideInInspector]
        public bool Enabled => _enabled;
        /// <summary>
        /// When false, Prepare skips PrepareInternal and Execute routes to ByPassInternal, although
        /// validation still runs first.
        /// </summary>
        [SerializeField]
        private bool _enabled = true;
        /// <summary>
        /// Captured in Create; GetQuality before Create uses the default value.
        /// </summary>
        private UserQualityTags _tag;

        protected abstract void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count);
        protected abstract void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count);
        protected abstract bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool);
        public abstract bool IsCreated();
        protected abstract bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs);
        protected abstract void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool);

        protected IGraphicsModule(int inputCount, int outputCount = 0)
        {
            _inputCount = inputCount + ReservedIndexCount;
            _outputCount = outputCount + ReservedIndexCount;
        }

        /// <summary>
        /// Longer arrays than dataCount are allowed; only null or too short fails.
        /// </summary>
        private bool ValidateDatas(GraphicsData[] datas, int dataCount)
        {
            if (datas == null)
            {
                return false;
            }
            if (datas.Length < dataCount)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks run per slot in order: a type of 0 on a required slot is IncorrectInit, on an
        /// optional slot it is skipped, a different type is IncorrectType, and Custom data must
        /// also match stride exactly.
        /// </summary>
        private unsafe ValidationResult ValidateDatas(GraphicsData[] datas, NativeArray<GraphicsDataDescription> requiredTypes, int dataCount)
        {
            if (!ValidateDatas(datas, dataCount))
            {
                return ValidationResult.IncorrectInit;
            }
            // A description array shorter than the input count would be indexed out of range in
            // the loop, so it is rejected first.
            if (requiredTypes.Length < dataCount)
            {
                return ValidationResult.IncorrectInit;
            }
            for (int i = 0; i < dataCount; ++i)
            {
                if (!requiredTypes[i].isOptional && datas[i].type == 0)
                {
                    return ValidationResult.IncorrectInit;
                }
                if (requiredTypes[i].isOptional && datas[i].type == 0)
                {
                    continue;
                }
                if (datas[i].type != requiredTypes[i].type)
                {
                    return ValidationResult.IncorrectType;
                }
                if (datas[i].type == GraphicsDataType.Custom)
                {
                    if (datas[i].stride != requiredTypes[i].stride)
                    {
                        return ValidationResult.IncorrectType;
                    }
                }
            }
            return ValidationResult.Success;
        }

        /// <summary>
        /// Runs after type validation and checks only required slots: the valid flag for every
        /// type, plus IsValid for render textures and an allocated handle for graphics buffers.
        /// </summary>
        private unsafe bool HasInvalidInputs(GraphicsDataBuffer* buffer, GraphicsData[] datas, NativeArray<GraphicsDataDescription> requiredTypes, int dataCount)
        {
            for (int i = 0; i < dataCount; ++i)
            {
                if (requiredTypes[i].isOptional)
                {
                    continue;
                }
                if (!datas[i].valid)
                {
                    return true;
                }
                if (datas[i].type == GraphicsDataType.RenderTexture)
                {
                    if (!GraphicsData.GetData<RenderTextureData>(in datas[i], buffer).IsValid)
                    {
                        return true;
                    }
                }
                else if (datas[i].type == GraphicsDataType.GraphicsBuffer)
                {
                    if (!GraphicsData.GetData<GCHandle>(in datas[i], buffer).IsAllocated)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The tag is stored before CreateInternal so a subclass can call GetQuality while
        /// creating.
        /// </summary>
        public bool Create(ref CommandBufferDataPool commandBufferDataPool, UserQualityTags tag)
        {
            _tag = tag;
            return CreateInternal(ref commandBufferDataPool);
        }

        public t_quality GetQuality<t_quality>(bool errorAboutInitialization = true) where t_quality : class, IQuality
        {
            return GraphicsQuality.GetQuality<t_quality>(_tag, errorAboutInitialization);
        }

        /// <summary>
        /// A disabled module returns Success without preparing anything.
        /// </summary>
        public ValidationResult Prepare(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, CommandBuffer cmdBuffer, DrasarioSRPCamera camera)
        {
            if (_enabled)
            {
                if (!PrepareInternal(ref context, ref cullingParams, cmdBuffer, camera))
                {
                    return ValidationResult.PrepareFailed;
                }
            }
            return ValidationResult.Success;
        }

        /// <summary>
        /// Example: CopyRenderTextureToHistoryModule with a required texture slot whose value is
        /// invalid passes validation, then HasInvalidInputs sends it to ByPassInternal, which by
        /// default returns true, so the result is Success with nothing copied.
        /// </summary>
        public unsafe ValidationResult Execute(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs, in NativeArray<GraphicsDataDescription> inputDescs, in NativeArray<GraphicsDataType> outputTypes)
        {
            int dataInputCount = InputCount - ReservedIndexCount;
            int dataOutputCount = OutputCount - ReservedIndexCount;
            ValidationResult validationResult = ValidateDatas(inputs, inputDescs, dataInputCount);
            if (validationResult != ValidationResult.Success)
            {
                return validationResult;
            }
            // Outputs only need to exist in sufficient number; their contents are written by the
            // module.
            if (!ValidateDatas(outputs, dataOutputCount))
            {
                return ValidationResult.IncorrectInit;
            }
            if (_enabled)
            {
                // Invalid required inputs are bypassed rather than failing, so a missing upstream
                // result does not stop the graph.
                if (HasInvalidInputs(moduleParams.graphicsDataBuffer, inputs, inputDescs, dataInputCount))
                {
                    if (!ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs))
                    {
                        return ValidationResult.ByPassFailed;
                    }
                }
                else if (!ExecuteInternal(ref context, ref cullingParams, commandBufferDataPool, ref moduleParams, inputs, ref outputs))
                {
                    return ValidationResult.ExecutionFailed;
                }
            }
            else if (!ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs))
            {
                return ValidationResult.ByPassFailed;
            }
            return ValidationResult.Success;
        }

        public void Destroy(ref CommandBufferDataPool commandBufferDataPool)
        {
            DestroyInternal(ref commandBufferDataPool);
        }

        /// <summary>
        /// Returns how many entries the subclass wrote; the caller's array must be large enough,
        /// since subclasses index it without bounds checks.
        /// </summary>
        public int GetInputTypes(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions)
        {
            int count = 0;
            GetInputTypesInternal(ref graphicsDataDescriptions, ref count);
            return count;
        }

        public int GetOutputTypes(ref NativeArray<GraphicsDataType> graphicsDataTypes)
        {
            int count = 0;
            GetOutputTypesInternal(ref graphicsDataTypes, ref count);
            return count;
        }

        /// <summary>
        /// Default bypass writes no outputs and reports success; subclasses override it to pass
        /// data through.
        /// </summary>
        protected virtual bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            return true;
        }

        protected virtual bool PrepareInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, CommandBuffer cmdBuffer, DrasarioSRPCamera camera)
        {
            return true;
        }

        /// <summary>
        /// An unlinked command buffer input resolves to the main command buffer, which is why
        /// subclasses declare that input optional.
        /// </summary>
        protected static unsafe CommandBufferData GetCommandBuffer(in GraphicsModuleParams moduleParams, in GraphicsData input)
        {
            CommandBufferData commandBufferData;
            if (input.valid)
            {
                commandBufferData = GraphicsData.GetData<CommandBufferData>(in input, moduleParams.graphicsDataBuffer);
            }
            else
            {
                commandBufferData = moduleParams.mainCommandBuffer;
            }
            return commandBufferData;
        }

        protected static unsafe T GetData<T>(in GraphicsModuleParams moduleParams, in GraphicsData input) where T : unmanaged
        {
            return GraphicsData.GetData<T>(in input, moduleParams.graphicsDataBuffer);
        }

        /// <summary>
        /// Managed objects live in the buffer as GCHandles; an unallocated handle gives null, and a
        /// Target of another type throws on the cast.
        /// </summary>
        protected static unsafe T GetManagedData<T>(in GraphicsModuleParams moduleParams, in GraphicsData input) where T : class
        {
            GCHandle handle = GraphicsData.GetData<GCHandle>(in input, moduleParams.graphicsDataBuffer);
            if (!handle.IsAllocated)
            {
                return null;
            }
            return (T)handle.Target;
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, bool value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Boolean, value);
        }
        
        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, Vector2 value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Vector2, value);
        }
        
        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, Vector2Int value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Vector2i, value);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, Vector3 value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Vector3, value);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, Vector3Int value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Vector3i, value);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, Vector4 value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Vector4, value);
        }

        /// <summary>
        /// Wraps the texture with its command buffer in TemporaryRTData and flags it autoDispose;
        /// the stored payload is TemporaryRTData, not RenderTextureData.
        /// </summary>
        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, RenderTextureData value, CommandBufferData cmdData)
        {
            TemporaryRTData temporaryRTData = new TemporaryRTData()
            {
                rt = value,
                cmdBuffer = cmdData,
            };
            GraphicsData data = GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.RenderTexture, temporaryRTData);
            data.autoDispose = true;
            return data;
        }
        
        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, RenderTextureData value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.RenderTexture, value);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, int value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.SignedInteger, value);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, CommandBufferData value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.CommandBuffer, value);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, GraphicsFence value)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Fence, value);
        }

        /// <summary>
        /// Stored as managed data, which is why HasInvalidInputs reads GraphicsBuffer slots back as
        /// a GCHandle.
        /// </summary>
        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, GraphicsBuffer graphicsBuffer)
        {
            return GraphicsData.CreateManagedData(moduleParams.graphicsDataBuffer, GraphicsDataType.GraphicsBuffer, graphicsBuffer);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, RendererList rendererList)
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.RendererList, rendererList);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, RayTracingAccelerationStructure accelerationStructure)
        {
            return GraphicsData.CreateManagedData(moduleParams.graphicsDataBuffer, GraphicsDataType.AccelerationStructure, accelerationStructure);
        }

        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, IGraphicsModule module)
        {
            return GraphicsData.CreateManagedData(moduleParams.graphicsDataBuffer, GraphicsDataType.Module, module);
        }

        /// <summary>
        /// Unmanaged values tagged Custom; ValidateDatas then also compares their stride against
        /// the description.
        /// </summary>
        protected static unsafe GraphicsData CreateData<T>(in GraphicsModuleParams moduleParams, T data) where T : unmanaged
        {
            return GraphicsData.CreateData(moduleParams.graphicsDataBuffer, GraphicsDataType.Custom, data);
        }

        /// <summary>
        /// For reference types the generic overload's unmanaged constraint fails, so they land here
        /// as managed Custom data read back through GetManagedData.
        /// </summary>
        protected static unsafe GraphicsData CreateData(in GraphicsModuleParams moduleParams, object data)
        {
            return GraphicsData.CreateManagedData(moduleParams.graphicsDataBuffer, GraphicsDataType.Custom, data);
        }
    }
}
