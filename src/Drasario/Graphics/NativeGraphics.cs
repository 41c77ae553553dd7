/*
 * Mirrors native graphics descriptions as nested value types: buffers and textures each wrap a
 * Resource, which holds an opaque handle, a type, flags and an owner ResourceMemory. Textures add
 * a TextureDescription with size, mips, dimension, format and an inline clear value. Barriers pair
 * a Resource with old and new stage flags, and memory records carry a handle, size and type.
 * Several enums give a second name to a value that an existing member already has, so one number
 * can have two names.
 */
namespace Drasario.Graphics
{
    /// <summary>
    /// Plain structs and enums shared with native code; field order and enum values form the memory
    /// layout, so neither may change on one side alone.
    /// </summary>
    public static class NativeGraphics
    {
        public struct Buffer
        {
            /// <summary>
            /// Nests a whole Resource by value, so Buffer's layout begins with Resource's fields,
            /// including its inner ResourceMemory.
            /// </summary>
            public Resource resource;
            public BufferUsageFlags usage;
            public uint count;
            public uint stride;
        }

        public enum BufferAttachmentFlags : uint
        {
            None = 0,
            /// <summary>
            /// Raw is the only named flag; with None at 0, a default value means no attachment
            /// flags.
            /// </summary>
            Raw = 1
        }

        /// <summary>
        /// Bit flags, so usages combine; All sets every bit.
        /// </summary>
        public enum BufferUsageFlags : uint
        {
            None = 0,
            Structured = 1,
            CopyRead = 2,
            CopyWrite = 4,
            Texture = 8,
            Constant = 16,
            Indirect = 32,
            Index = 64,
            Vertex = 128,
            // Names the callers use for the same bits.
            CopySource = CopyRead,
            CopyDest = CopyWrite,
            TransferSource = CopyRead,
            TransferDestination = CopyWrite,
            IndirectArguments = Indirect,
            /// <summary>
            /// All also sets the 24 bits above Vertex that no member names, so masking any value
            /// with All leaves it unchanged.
            /// </summary>
            All = 0xFFFFFFFF
        }

        public unsafe struct ClearDescription
        {
            /// <summary>
            /// RGBA clear color stored inline as four floats.
            /// </summary>
            public fixed float color[4];
            public DepthStencilClearDescription depthStencil;
        }

        /// <summary>
        /// Private, so only members of NativeGraphics can name or build this struct.
        /// </summary>
        private struct CommandBuffer
        {
            public ResourceHandle handle;
            public CommandType type;
            public CommandFlags flags;
        }

        public enum CommandFlags : uint
        {
            None = 0,
            Bundle = 1
        }

        public enum CommandType : uint
        {
            Default = 0,
            Compute = 1,
            Copy = 2
        }

        public struct DepthStencilClearDescription
        {
            public float depth;
            /// <summary>
            /// Stencil is one byte, so clear values range from 0 to 255; with default sequential
            /// layout the float and the byte are padded to 8 bytes in total.
            /// </summary>
            public byte stencil;
        }

        public struct Memory
        {
            public ResourceHandle handle;
            public uint size;
            public MemoryType type;
            public ResourceType resourceType;
        }

        public struct MemoryStats
        {
            public ulong totalMemoryUsed;
            public ulong totalMemoryAvailable;
        }

        public enum MemoryType : uint
        {
            Video = 0,
            Upload = 1,
            Readback = 2,
            SharedGPUOnly = 3,
            /// <summary>
            /// Shares the value 0 with Video, so a zeroed Memory or ResourceMemory reads as both
            /// Video and GpuWritable.
            /// </summary>
            GpuWritable = Video
        }

        public struct Resource
        {
            public ResourceHandle handle;
            public ResourceType type;
            public ResourceFlags flags;
            /// <summary>
            /// Holds the ResourceMemory by value rather than by reference, so the four fields of
            /// that struct sit inline inside every Resource.
            /// </summary>
            public ResourceMemory owner;
        }

        public struct ResourceBarrier
        {
            /// <summary>
            /// ResourceBarrierType gives no base type, so it is int-sized while the other enums
            /// here are uint; both take four bytes in the layout.
            /// </summary>
            public ResourceBarrierType type;
            public Resource resource;
            public ResourceStageFlags oldState;
            public ResourceStageFlags newState;
        }

        public enum ResourceBarrierType
        {
            Transition = 0,
            ReadWrite = 1
        }

        public enum ResourceFlags : uint
        {
            None = 0,
            AllowRenderTarget = 1,
            AllowDepthStencil = 2,
            Writable = 4,
            DisallowShaderView = 8,
            AllowWrite = Writable
        }

        /// <summary>
        /// Opaque native pointer; managed code only passes it along.
        /// </summary>
        public unsafe struct ResourceHandle
        {
            /// <summary>
            /// The pointer's size follows the process: 8 bytes in a 64-bit process and 4 in a
            /// 32-bit one.
            /// </summary>
            public void* val;
        }

        public struct ResourceMemory
        {
            public ResourceHandle handle;
            public MemoryType type;
            public uint offset;
            public uint size;
        }

        /// <summary>
        /// Bit flags; one barrier's oldState and newState can each hold several stages.
        /// </summary>
        public enum ResourceStageFlags : uint
        {
            /// <summary>
            /// Undefined is 0, so HasFlag(Undefined) is true for every value; test for it with ==
            /// instead.
            /// </summary>
            Undefined = 0,
            IndirectArgumentRead = 1,
            IndexBufferRead = 2,
            VertexBufferRead = 4,
            ConstantBufferRead = 8,
            DepthRead = 16,
            DepthWrite = 32,
            CopyRead = 64,
            CopyWrite = 128,
            ShaderRead = 256,
            PixelShaderRead = 512,
            ComputeShaderRead = 1024,
            VariableRateShadingRead = 2048,
            ShaderWrite = 4096,
            RenderTargetRead = 8192,
            RenderTargetWrite = 16384,
            AccelerationStructureRead = 32768,
            AccelerationStructureWrite = 65536,
            HostRead = 131072,
            HostWrite = 262144,
            MemoryRead = 524288,
            MemoryWrite = 1048576,
            Common = 2097152,
            CopyTransition = 4194304,
            // Names the callers use for the same stages.
            CopySource = CopyRead,
            CopyDest = CopyWrite,
            /// <summary>
            /// Transfer aliases CopyWrite, which is 128, not CopyRead.
            /// </summary>
            Transfer = CopyWrite,
            ShaderResource = ShaderRead,
            UnorderedAccess = ShaderWrite
        }

        public enum ResourceType : uint
        {
            Texture = 0,
            Buffer = 1,
            RenderTarget = 2,
            DepthStencil = 3,
            Sampler = 4,
            Constant = 5
        }

        public struct Texture
        {
            public Resource resource;
            public TextureDescription desc;
        }

        public struct TextureDescription
        {
            public TextureFlags flags;
            public uint width;
            public uint height;
            public uint depthOrSlice;
            public uint mipCount;
            public TextureDimension dimension;
            public TextureFormat format;
            public ResourceFlags resourceFlags;
            /// <summary>
            /// Holds ClearDescription inline, so each TextureDescription carries sixteen bytes of
            /// clear color plus the depth-stencil clear values.
            /// </summary>
            public ClearDescription clear;
        }

        public enum TextureDimension : uint
        {
            Tex1D = 0,
            Tex2D = 1,
            Tex2DArray = 2,
            Tex3D = 3,
            TexCube = 4
        }

        /// <summary>
        /// Value 1 is not used.
        /// </summary>
        public enum TextureFlags : uint
        {
            None = 0,
            Bindless = 2,
            UseMips = 4,
            /// <summary>
            /// GenerateMipMaps is the same bit as UseMips, which is 4.
            /// </summary>
            GenerateMipMaps = UseMips
        }

        /// <summary>
        /// Numbers are fixed and gapless from 0 to 29; native code may rely on them.
        /// </summary>
        public enum TextureFormat : uint
        {
            R8 = 0,
            R8G8 = 1,
            R8G8B8 = 2,
            R8G8B8A8 = 3,
            R8G8B8A8_SRGB = 4,
            R32 = 5,
            R16G16B16A16 = 6,
            R16F = 7,
            R16G16F = 8,
            R16G16B16A16F = 9,
            R32F = 10,
            R32G32F = 11,
            R32G32B32F = 12,
            R32G32B32A32F = 13,
            R32G32B32A32 = 14,
            R11G11B10F = 15,
            BC1 = 16,
            BC1_SRGB = 17,
            BC2 = 18,
            BC2_SRGB = 19,
            BC3 = 20,
            BC3_SRGB = 21,
            BC4 = 22,
            BC5 = 23,
            BC6 = 24,
            BC6_Signed = 25,
            BC7 = 26,
            BC7_SRGB = 27,
            Depth32F_Stencil8 = 28,
            /// <summary>
            /// The two depth-stencil formats take the last numbers, 28 and 29, after every color
            /// and block-compressed format.
            /// </summary>
            Depth24_Stencil8 = 29
        }
    }
}
