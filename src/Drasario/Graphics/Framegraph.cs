/*
 * Runs a graph of graphics modules as one render pipeline asset. Serialize flattens the node graph
 * into lookup tables: per-node start offsets into global input and output slot arrays, the output
 * that feeds each input, a link count per output, and a topologically sorted node order. Create
 * only proceeds after Serialize has set _serialized. It builds every module, seeds one data
 * reference per output with its link count, and registers a prepare command buffer. Execute walks
 * the sorted order from last to first twice, first letting every module prepare into one shared
 * buffer and then running each module while passing and releasing data between them. Dispose
 * destroys modules in that same reverse order and frees the native arrays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using UnityEngine.Assertions;
using Drasario.Common.Graph;
using Drasario.Common;
using Drasario.Common.NodeGraph;
using Drasario.Common.NodeGraph.Scriptable;
using Drasario.Common.Quality;
using Unity.Profiling;

namespace Drasario.Graphics
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "Framegraph", menuName = "Drasario/Graphics/SRP/Framegraph", order = 0)]
    [UseVisualElements]
    public class Framegraph : GraphNode
    {        
        /// <summary>
        /// One entry per global input slot; valid is set only when a link feeds that slot, and
        /// output then names the producing node and port.
        /// </summary>
        [System.Serializable]
        public struct InputNodeLink
        {
            public bool valid;
            public NodeLinkPoint output;
        }

        /// <summary>
        /// Where a node's non-reserved inputs and outputs begin in the flat global arrays, so port
        /// lookups need no per-call summing.
        /// </summary>
        [System.Serializable]
        public struct NodeLinkIndex
        {
            public int firstInputIndex;
            public int firstOutputIndex;
        }
        
        /// <summary>
        /// Built by Serialize, indexed by node index; read through GetGlobalInputIndex and
        /// GetGlobalOutputIndex.
        /// </summary>
        [SerializeField] [HideInInspector] NodeLinkIndex[] _nodeLinkIndices;
        /// <summary>
        /// Node indices written by GraphHelper.TopologicalSort; every walk in this class reads it
        /// from the last entry to the first.
        /// </summary>
        [SerializeField] [HideInInspector] int[] _sortedNodeIndices;
        /// <summary>
        /// Number of links leaving each global output, used in Create as the starting count of its
        /// data reference.
        /// </summary>
        [SerializeField] [HideInInspector] int[] _outputDataRefCount;
        [SerializeField] [HideInInspector] InputNodeLink[] _inputNodeLinks;
        /// <summary>
        /// Largest non-reserved input count of any module node; Execute returns early if the
        /// caller's inputs array is shorter.
        /// </summary>
        [SerializeField] [HideInInspector] int _maxInputs;
        [SerializeField] [HideInInspector] int _maxOutputs;
        /// <summary>
        /// True only when the last Serialize found no bad link, no missing required input and a
        /// successful sort.
        /// </summary>
        [SerializeField] [HideInInspector] bool _serialized;

        // The tags of the graph.
        [SerializeField] UserQualityTags _tag;
        public UserQualityTags Tag { get => _tag; }

        /// <summary>
        /// Set only at the end of a successful Create, and cleared by Serialize and Dispose.
        /// </summary>
        bool _isCreated = false;
        /// <summary>
        /// One reference per global output, rebuilt by Create; it holds the produced data and its
        /// remaining consumer count during Execute.
        /// </summary>
        GraphicsDataRef[] _outputDataReferences;
        /// <summary>
        /// Marks nodes whose module exists; Execute, Dispose and AreAllModulesCreated skip entries
        /// that are false.
        /// </summary>
        bool[] _nodeIsValid;
        private static ProfilerMarker ExecuteProfilerMarker = new ProfilerMarker("Framegraph.Execute");
        private static ProfilerMarker PrepareProfilerMarker = new ProfilerMarker("Framegraph.Prepare");

        /// <summary>
        /// Persistent native buffers created on first use in Execute and released in Dispose; each
        /// module writes its port descriptions into them.
        /// </summary>
        NativeArray<GraphicsDataDescription> _inputDataDescriptions;
        NativeArray<GraphicsDataType> _outputDataTypes;

        private CommandBufferData _prepareCmdBuffer = CommandBufferData.Invalid;

        static readonly string Identifier = "FrameGraph Node";

        /// <summary>
        /// Registers a factory under Identifier so the node graph system can create this graph type
        /// by name.
        /// </summary>
        public static void Initialize()
        {
            Node.AddNodeCreation(Identifier, Node.CreateNode<Framegraph>);
        }

        /// <summary>
        /// Rebuilds all lookup tables from the current nodes and links and returns whether the
        /// graph can be created. It keeps going after a problem so that every problem is logged,
        /// then leaves _serialized false.
        /// </summary>
        public bool Serialize()
        {
            _serialized = true;

            int nodeCount = GetNodeCount();
            int linkCount = GetLinkCount();

            _nodeIsValid = new bool[nodeCount];

            // Compute max inputs and outputs among all graphics modules. This is useful for resizing arrays below.
            _maxInputs = 0;
            _maxOutputs = 0;
            for(int nIndex = 0; nIndex < nodeCount; ++nIndex)
            {
                // Every non-null node is treated as a GraphicsModuleNode; the explicit cast throws
                // for any other node type.
                GraphicsModuleNode moduleNode = (GraphicsModuleNode)GetNode(nIndex);
                if(moduleNode == null)
                {
                    continue;
                }

                // Reserved ports are not data ports, so they are left out of every count and
                // global index.
                int inCount = moduleNode.InputCount - IGraphicsModule.ReservedIndexCount;
                if(_maxInputs < inCount)
                {
                    _maxInputs = inCount;
                }

                int outCount = moduleNode.OutputCount - IGraphicsModule.ReservedIndexCount;
                if(_maxOutputs < outCount)
                {
                    _maxOutputs = outCount;
                }
            }
            // Scratch space for one module's input descriptions at a time; Allocator.Temp memory
            // is disposed at the end of this method.
            NativeArray<GraphicsDataDescription> inputDataTypes = new NativeArray<GraphicsDataDescription>(_maxInputs, Allocator.Temp, NativeArrayOptions.ClearMemory);


            // Start indices by node to avoid recomputing them each time.
            _nodeLinkIndices = new NodeLinkIndex[nodeCount];
            int firstInputIndex = 0;
            int firstOutputIndex = 0;
            for(int nIndex = 0; nIndex < nodeCount; ++nIndex)
            {
                INode node = GetNode(nIndex);
                if(node == null)
                {
                    continue;
                }

                // Offsets are stored before the module check, so a node without a module gets the
                // current offsets but adds no slots, and the next node starts at those same
                // offsets.
                _nodeLinkIndices[nIndex] = new NodeLinkIndex() {firstInputIndex = firstInputIndex, firstOutputIndex = firstOutputIndex};

                GraphicsModuleNode graphicsModuleNode = (GraphicsModuleNode)node;
                if(graphicsModuleNode.Module == null)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), "This graph could need a clean.", null);
                    continue;
                }

                // Running prefix sums: if the first two nodes have 2 and 3 non-reserved inputs,
                // the second starts at 2 and the third at 5.
                firstInputIndex += node.InputCount - IGraphicsModule.ReservedIndexCount;
                firstOutputIndex += node.OutputCount - IGraphicsModule.ReservedIndexCount;
            }

            // Fill the link by input array.
            _inputNodeLinks = firstInputIndex >= 0 ? new InputNodeLink[firstInputIndex] : null;
            // Every slot starts with valid false, so an input with no link stays marked unlinked.
            Array.Clear(_inputNodeLinks, 0, _inputNodeLinks.Length);
            for(int lIndex = 0; lIndex < linkCount; ++lIndex)
            {
                NodeLink link = GetLink(lIndex);
                // Links between reserved ports carry no data and are only checked: both ends must
                // use the same reserved index, or the graph is marked unserialized.
                if(link.InputPortID < IGraphicsModule.ReservedIndexCount)
                {
                    if(link.OutputPortId != link.InputPortID)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), "Input with index 0 should always be linked with an output a index 0.", null);
                        _serialized = false;
                    }
                    continue;
                }

                INode linkInputNode = GetNode(link.InputNodeIndex);
                // A link to a missing node or to a port beyond the node's input count makes the
                // graph unserialized.
                if(linkInputNode == null || link.InputPortID >= linkInputNode.InputCount)
                {
                    _serialized = false;
                    continue;
                }

                int linkInputIndex = GetGlobalInputIndex(link.InputNodeIndex, link.InputPortID);
                if(linkInputIndex >= _inputNodeLinks.Length)
                {
                    _serialized = false;
                    continue;
                }
                // If two links reach the same input, the later one in link order overwrites the
                // earlier.
                _inputNodeLinks[linkInputIndex] = new InputNodeLink()
                {
                    valid = true,
                    output = new NodeLinkPoint(link.OutputNodeIndex, link.OutputPortId)
                };
            }


            // Reference count for each output. This can be used to know when the output data is not referenced anymore.
            _outputDataRefCount = firstOutputIndex >= 0 ? new int[firstOutputIndex] : null;
            // Resets the count of every global output before the links are tallied.
            for(int nIndex = 0; nIndex < nodeCount; ++nIndex)
            {
                INode node = GetNode(nIndex);
                if(node == null)
                {
                    continue;
                }

                for(int oIndex = IGraphicsModule.ReservedIndexCount, outputCount = node.OutputCount; oIndex < outputCount; ++oIndex)
                {
                    int globalOutputIndex = GetGlobalOutputIndex(nIndex, oIndex);
                    if(globalOutputIndex >= _outputDataRefCount.Length)
                    {
                        continue;
                    }
                    _outputDataRefCount[globalOutputIndex] = 0;
                }
            }

            // Counts consumers per output: an output wired to three inputs gets 3, and an unwired
            // output keeps 0.
            for(int lIndex = 0; lIndex < linkCount; ++lIndex)
            {
                NodeLink link = GetLink(lIndex);
                if(link.OutputPortId < IGraphicsModule.ReservedIndexCount)
                {
                    continue;
                }

                INode outputNode = GetNode(link.OutputNodeIndex);
                INode inputNode = GetNode(link.InputNodeIndex);

                // Both ends and both ports must exist; otherwise the error names the output node,
                // when there is one, and the graph is marked unserialized.
                if(outputNode == null || inputNode == null || link.OutputPortId >= outputNode.OutputCount || link.InputPortID >= inputNode.InputCount)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), string.Format("Incorrect linking with output in {0}.", outputNode?.Name), null);
                    _serialized = false;
                    continue;
                }

                int globalOutputIndex = GetGlobalOutputIndex(link.OutputNodeIndex, link.OutputPortId);
                if(globalOutputIndex >= _outputDataRefCount.Length)
                {
                    continue;
                }
                ++_outputDataRefCount[globalOutputIndex];
            }



            // Check all inputs are valid.
            for(int nIndex = 0; nIndex < nodeCount; ++nIndex)
            {
                GraphicsModuleNode moduleNode = (GraphicsModuleNode)GetNode(nIndex);
                if(moduleNode == null || moduleNode.Module == null)
                {
                    continue;
                }

                // Fills inputDataTypes by non-reserved input position, which the check below reads
                // as iIndex minus the reserved count.
                moduleNode.Module.GetInputTypes(ref inputDataTypes);


                for(int iIndex = IGraphicsModule.ReservedIndexCount, inputCount = moduleNode.InputCount; iIndex < inputCount; ++iIndex)
                {
                    int globalInputIndex = GetGlobalInputIndex(nIndex, iIndex);
                    // An unlinked input is allowed only when its module describes it as optional;
                    // an index past the table is always an error.
                    if(globalInputIndex >= _inputNodeLinks.Length || (!_inputNodeLinks[globalInputIndex].valid && !inputDataTypes[iIndex - IGraphicsModule.ReservedIndexCount].isOptional))
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), string.Format("Cannot serialize frame graph as input {0} in {1} is undefined.", iIndex, moduleNode.Name), null);
                        _serialized = false;
                    }
                }
            }

            // Create execution list.
            _sortedNodeIndices = new int[nodeCount];
            // The sort writes into this temporary array, which is copied into the serialized field
            // and freed straight after.
            NativeArray<int> execList = new NativeArray<int>(nodeCount, Allocator.Temp, NativeArrayOptions.ClearMemory);
            // The sort result is combined with every earlier failure. A graph with a bad link or a
            // missing input stays unserialized even if the sort succeeds.
            _serialized &= GraphHelper.TopologicalSort(this, ref execList);
            execList.CopyTo(_sortedNodeIndices);
            execList.Dispose();


            inputDataTypes.Dispose();

            // The tables may have changed, so any earlier creation no longer counts and the next
            // Create runs in full even without force.
            _isCreated = false;
            return _serialized;
        }

        /// <summary>
        /// Creates every module and the per-output data references. It returns false if the graph
        /// is not serialized or a module fails, and returns true at once if creation already
        /// succeeded and force is false.
        /// </summary>
        public bool Create(ref CommandBufferDataPool commandBufferDataPool, bool force = false)
        {
            IDrasarioLogger.Log<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), "Create (before): " + name, null);

            if(!_serialized)
            {
                return false;
            }

            if(_isCreated && !force)
            {
                return true;
            }


            // Cleared before any work so that a failure partway through leaves the graph reported
            // as not created.
            _isCreated = false;

            int nodeCount = GetNodeCount();
            _nodeIsValid = new bool[nodeCount];
            for(int nIndex = 0; nIndex < nodeCount; ++nIndex)
            {
                GraphicsModuleNode moduleNode = (GraphicsModuleNode)GetNode(nIndex);
                // Nodes without a module are marked invalid here and skipped in every later walk.
                if(moduleNode == null || moduleNode.Module == null)
                {
                    _nodeIsValid[nIndex] = false;
                    continue;
                }

                _nodeIsValid[nIndex] = true;
                // The first module that fails stops the loop; modules created before it are left
                // as they are and _isCreated stays false.
                if(!moduleNode.Module.Create(ref commandBufferDataPool, _tag))
                {
                    IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>(GetType().ToString(), "Framegraph '" + Name + "' failed its setup because module '" + moduleNode.Name + "' failed its creation.", null);
                    return false;
                }
            }

            // Each reference starts with the number of links leaving its output, so it can tell
            // when every consumer has used the data.
            _outputDataReferences = new GraphicsDataRef[_outputDataRefCount.Length];
            for(int i = 0; i < _outputDataReferences.Length; ++i)
            {
                _outputDataReferences[i] = new GraphicsDataRef(_outputDataRefCount[i]);
            }

            // One command buffer shared by all modules' Prepare calls in Execute; Dispose
            // unregisters it.
            _prepareCmdBuffer = CommandBufferDataPool.RegisterCommandBuffer(ref commandBufferDataPool, "Framegraph Prepare Commands");

            _isCreated = true;

            IDrasarioLogger.Log<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), "Create (after): " + name, null);
            return true;
        }

        /// <summary>
        /// Destroys valid modules in the same last-to-first order Execute uses, then frees the
        /// native arrays and the prepare buffer.
        /// </summary>
        public void Dispose(ref CommandBufferDataPool commandBufferDataPool)
        {
            IDrasarioLogger.Log<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), "Dispose (before): " + name, null);

            // Nulling _nodeIsValid at the end means a second Dispose does not call Destroy on the
            // modules again.
            if(_nodeIsValid != null && _nodeIsValid.Length != 0)
            {
                int totalLinkCount = _sortedNodeIndices.Length;
                for(int i = 0; i < totalLinkCount; ++i)
                {
                    int nodeIndex = totalLinkCount - i - 1;
                    
                    int sortedLinkIndex = _sortedNodeIndices[nodeIndex];
                    // The range check covers a node count that has changed since Serialize sorted
                    // the nodes.
                    if(sortedLinkIndex < 0 || sortedLinkIndex >= GetNodeCount() || !_nodeIsValid[sortedLinkIndex])
                    {
                        continue;
                    }

                    GraphicsModuleNode moduleNode = (GraphicsModuleNode)GetNode(sortedLinkIndex);
                    if(moduleNode == null || moduleNode.Module == null)
                    {
                        continue;
                    }

                    IDrasarioLogger.Log<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), string.Format("Before destroying module {0} of type {1}", moduleNode.Name, moduleNode.Module.GetType()), null);
                    
                    moduleNode.Module.Destroy(ref commandBufferDataPool);

                    IDrasarioLogger.Log<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), string.Format("After destroying module {0} of type {1}", moduleNode.Name, moduleNode.Module.GetType()), null);
                
                }
                _nodeIsValid = null;
            }

            if(_inputDataDescriptions.IsCreated)
            {
                _inputDataDescriptions.Dispose();
                _inputDataDescriptions = default;
            }

            if(_outputDataTypes.IsCreated)
            {
                _outputDataTypes.Dispose();
                _outputDataTypes = default;
            }
            
            CommandBufferDataPool.UnregisterCommandBuffer(ref commandBufferDataPool, ref _prepareCmdBuffer);

            _isCreated = false;

            IDrasarioLogger.Log<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), "Dispose (after): " + name, null);
        }

        /// <summary>
        /// Reports false unless Create finished, and otherwise checks that every valid module
        /// reports itself created.
        /// </summary>
        public bool AreAllModulesCreated()
        {
            if(!_isCreated)
            {
                return false;
            }

            int totalLinkCount = _sortedNodeIndices.Length;
            for(int i = 0; i < totalLinkCount; ++i)
            {
                int nodeIndex = totalLinkCount - i - 1;
                int currentNodeIndex = _sortedNodeIndices[nodeIndex];

                if(!_nodeIsValid[currentNodeIndex])
                {
                    continue;
                }

                GraphicsModuleNode currentNode = (GraphicsModuleNode)GetNode(currentNodeIndex);
                if(!currentNode.Module.IsCreated())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs one frame. After clearing the caller's arrays and the data buffer, a first pass
        /// prepares every valid module into one shared buffer, which is then executed. A second
        /// pass gives each module its upstream data, runs it, stores its outputs and releases data
        /// no consumer still needs.
        /// </summary>
        public unsafe void Execute(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            {
                // The same inputs and outputs arrays are reused for every module, so they must
                // hold the widest module's ports.
                if(inputs.Length < _maxInputs || outputs.Length < _maxOutputs)
                {
                    return;
                }

                // Created on first use, and created again at a larger size if _maxInputs has grown
                // since.
                if(!_inputDataDescriptions.IsCreated || _inputDataDescriptions.Length < _maxInputs)
                {
                    _inputDataDescriptions = new NativeArray<GraphicsDataDescription>(_maxInputs, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                }

                if(!_outputDataTypes.IsCreated || _outputDataTypes.Length < _maxOutputs)
                {
                    _outputDataTypes = new NativeArray<GraphicsDataType>(_maxOutputs, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                }

                RefreshGraphicsData(inputs, ref outputs);

                // Clears the shared data buffer before any module runs this frame.
                GraphicsDataBuffer.Reset(moduleParams.graphicsDataBuffer);

                // These locals are overwritten per module with the port counts that module
                // reports.
                int maxInputs = _maxInputs;
                int maxOutputs = _maxOutputs;
                int nodeCount = _sortedNodeIndices.Length;
         
                // All Prepare commands go into this one buffer, which is executed and cleared
                // before any module's Execute runs.
                CommandBuffer buffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in _prepareCmdBuffer);
                for(int i = 0; i < nodeCount; ++i)
                {
                    int nodeIndex = nodeCount - i - 1;
                    int currentNodeIndex = _sortedNodeIndices[nodeIndex];

                    if(!_nodeIsValid[currentNodeIndex])
                    {
                        continue;
                    }

                    GraphicsModuleNode currentNode = (GraphicsModuleNode)GetNode(currentNodeIndex);
                    IGraphicsModule currentModule = currentNode.Module;

                    // A failed Prepare is only logged, and the module is still executed in the
                    // second pass.
                    IGraphicsModule.ValidationResult validationResult = currentModule.Prepare(ref context, ref cullingParams, buffer, moduleParams.srpCamera);
                    if(validationResult != IGraphicsModule.ValidationResult.Success)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), string.Format("{0}. Could not prepare graphics module {1} in framegraph {2}.", validationResult, currentNode.Name, Name), null);
                        continue;
                    }
                }
                context.ExecuteCommandBuffer(buffer);
                buffer.Clear();

                for(int i = 0; i < nodeCount; ++i)
                {
                    int nodeIndex = nodeCount - i - 1;
                    int currentNodeIndex = _sortedNodeIndices[nodeIndex];

                    if(!_nodeIsValid[currentNodeIndex])
                    {
                        continue;
                    }

                    GraphicsModuleNode currentNode = (GraphicsModuleNode)GetNode(currentNodeIndex);
                    IGraphicsModule currentModule = currentNode.Module;

                    // The returned counts limit how many slots are cleared and typed for this
                    // module.
                    maxInputs = currentModule.GetInputTypes(ref _inputDataDescriptions);
                    maxOutputs = currentModule.GetOutputTypes(ref _outputDataTypes);

                    // Resets this node's output references before the module writes new data into
                    // them.
                    InitReferences(currentNode, currentNodeIndex);
                    RefreshInputs(inputs, maxInputs);
                    // Output slots are pre-filled with the types the module declared, and input
                    // slots start empty before GetDatas fills them.
                    RefreshOutputs(outputs, _outputDataTypes, maxOutputs);
        
                    GetDatas(currentNode, currentNodeIndex, ref inputs);

                    IGraphicsModule.ValidationResult validationResult = currentModule.Execute(ref context, ref cullingParams, in commandBufferDataPool, ref moduleParams, inputs, ref outputs, in _inputDataDescriptions, in _outputDataTypes);
                    if(validationResult != IGraphicsModule.ValidationResult.Success)
                    {
                        // A failed Execute is only logged; its outputs are still stored and its
                        // inputs still released below.
                        IDrasarioLogger.LogError<GraphicsLogTag.FramegraphTag>(nameof(Framegraph), string.Format("{0}. Could not execute graphics module {1} in framegraph {2}.", validationResult, currentNode.Name, Name), null);
                    }

                    UpdateDatas(currentNode, currentNodeIndex, outputs);
                    // Runs after UpdateDatas so this node's fresh outputs are in their references
                    // when they are checked for disposal.
                    DisposeDatas(moduleParams.graphicsDataBuffer, in commandBufferDataPool, currentNode, currentNodeIndex, inputs);
                }
            
            }
        }

        /// <summary>
        /// Packs upstream data into inputs from slot 0. An unlinked input gets a None placeholder,
        /// while a linked input whose upstream data has type None is skipped, so later inputs move
        /// down one slot.
        /// </summary>
        void GetDatas(INode node, int nodeIndex, ref GraphicsData[] inputs)
        {
            int inputCount = 0;
            for(int iIndex = IGraphicsModule.ReservedIndexCount, graphicsModuleInputCount = node.InputCount; iIndex < graphicsModuleInputCount; ++iIndex)
            {
                int inputGlobalIndex = GetGlobalInputIndex(nodeIndex, iIndex);
                
                InputNodeLink inputLink = _inputNodeLinks[inputGlobalIndex];
                if(inputLink.valid)
                {
                    int globalIndex = GetGlobalOutputIndex(inputLink.output.nodeIndex, inputLink.output.portID);
                    GraphicsDataRef dataReference = _outputDataReferences[globalIndex];
                    if(dataReference.graphicsData.type != GraphicsDataType.None)
                    {
                        inputs[inputCount++] = dataReference.graphicsData;
                    }
                }
                else
                {
                    inputs[inputCount++] = new GraphicsData(GraphicsDataType.None);
                }
            }
        }

        void RefreshInputs(GraphicsData[] datas, int dataCount)
        {
            for(int i = 0; i < dataCount; ++i)
            {
                datas[i] = new GraphicsData(GraphicsDataType.None);
            }
        }

        /// <summary>
        /// Gives each output slot the type the module declared for it, using the first dataCount
        /// entries of types.
        /// </summary>
        void RefreshOutputs(GraphicsData[] datas, NativeArray<GraphicsDataType> types, int dataCount)
        {
            for(int i = 0; i < dataCount; ++i)
            {
                datas[i] = new GraphicsData(types[i]);
            }
        }

        /// <summary>
        /// Copies output slot k into the reference of this node's global output for port k plus the
        /// reserved count.
        /// </summary>
        void UpdateDatas(INode node, int nodeIndex, GraphicsData[] outputs)
        {
            for(int iIndex = IGraphicsModule.ReservedIndexCount, graphicsModuleOutputCount = node.OutputCount; iIndex < graphicsModuleOutputCount; ++iIndex)
            {
                int globalOutputIndex = GetGlobalOutputIndex(nodeIndex, iIndex);
                _outputDataReferences[globalOutputIndex].ApplyData(outputs[iIndex - IGraphicsModule.ReservedIndexCount]);
            }
        }

        /// <summary>
        /// Called after a module runs. Each linked input drops one reference unless its data is
        /// marked keepAlive, and any reference that reports it should be disposed is freed. For
        /// example, an output wired to two inputs starts at 2 and loses one per consumer.
        /// </summary>
        unsafe void DisposeDatas(GraphicsDataBuffer* graphicsDataBuffer, in CommandBufferDataPool commandBufferDataPool, INode node, int nodeIndex, GraphicsData[] inputs)
        {
            for(int iIndex = IGraphicsModule.ReservedIndexCount, graphicsModuleInputCount = node.InputCount; iIndex < graphicsModuleInputCount; ++iIndex)
            {
                int inputGlobalIndex = GetGlobalInputIndex(nodeIndex, iIndex);
                
                InputNodeLink inputLink = _inputNodeLinks[inputGlobalIndex];
                if(inputLink.valid)
                {
                    int globalOutputIndex = GetGlobalOutputIndex(inputLink.output.nodeIndex, inputLink.output.portID);
                    ref GraphicsDataRef dataReference = ref _outputDataReferences[globalOutputIndex];
                    if(!inputs[iIndex - IGraphicsModule.ReservedIndexCount].keepAlive)
                    {
                        dataReference.RemoveRef();
                    }

                    if(dataReference.ShouldBeDisposed())
                    {
                        dataReference.DisposeData(graphicsDataBuffer, in commandBufferDataPool);
                    }
                }
            }

            // This node's own outputs are checked too, so data that no consumer still needs can be
            // freed right after it is produced.
            for(int iIndex = IGraphicsModule.ReservedIndexCount, graphicsModuleOutputCount = node.OutputCount; iIndex < graphicsModuleOutputCount; ++iIndex)
            {
                int globalOutputIndex = GetGlobalOutputIndex(nodeIndex, iIndex);
                GraphicsDataRef dataReference = _outputDataReferences[globalOutputIndex];

                if(dataReference.ShouldBeDisposed())
                {
                    dataReference.DisposeData(graphicsDataBuffer, in commandBufferDataPool);
                }
            }
        }        

        /// <summary>
        /// Resets the reference of each of this node's non-reserved outputs.
        /// </summary>
        void InitReferences(INode node, int nodeIndex)
        {
            for(int iIndex = IGraphicsModule.ReservedIndexCount, graphicsModuleOutputCount = node.OutputCount; iIndex < graphicsModuleOutputCount; ++iIndex)
            {
                int globalOutputIndex = GetGlobalOutputIndex(nodeIndex, iIndex);
                _outputDataReferences[globalOutputIndex].Reset();
            }
        }

        /// <summary>
        /// Maps a node's port to its flat slot: with firstInputIndex 2, the first port after the
        /// reserved ones maps to 2 and the next to 3.
        /// </summary>
        int GetGlobalInputIndex(int nodeIndex, int inputIndex)
        {
            int reservedInputIndex = inputIndex - IGraphicsModule.ReservedIndexCount;
            return _nodeLinkIndices[nodeIndex].firstInputIndex + reservedInputIndex;
        }

        /// <summary>
        /// Output counterpart of GetGlobalInputIndex, using firstOutputIndex in the same way.
        /// </summary>
        int GetGlobalOutputIndex(int nodeIndex, int outputIndex)
        {
            int reservedOutputIndex = outputIndex - IGraphicsModule.ReservedIndexCount;
            return _nodeLinkIndices[nodeIndex].firstOutputIndex + reservedOutputIndex;
        }

        /// <summary>
        /// Sets every slot in both arrays to None; a null array is skipped.
        /// </summary>
        void RefreshGraphicsData(GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            if(inputs != null)
            {
                for(int i = 0; i < inputs.Length; ++i)
                {
                    inputs[i] = new GraphicsData(GraphicsDataType.None);
                }
            }

            if(outputs != null)
            {
                for(int i = 0; i < outputs.Length; ++i)
                {
                    outputs[i] = new GraphicsData(GraphicsDataType.None);
                }
            }
        }
    }
}
