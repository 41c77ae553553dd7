using System;

namespace Drasario.Graphics
{
    /// <summary>
    /// Names a profiling scope for a graphics class: a '>'-separated path, the kind of buffer its
    /// work is recorded into, and whether the scope is on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
    public sealed class GraphicsProfileAttribute : Attribute
    {
        public enum BufferType
        {
            CommandBuffer
        }

        public string Path { get; }
        public BufferType Buffer { get; }
        public bool Enabled { get; }

        public GraphicsProfileAttribute(string path, BufferType buffer, bool enabled)
        {
            Path = path;
            Buffer = buffer;
            Enabled = enabled;
        }
    }
}
