/*
 * Logger tag marker types used as generic arguments to IDrasarioLogger calls.
 */
using Drasario.Common;

namespace Drasario.Physics {
    public class PhysicsRuntimeTags : ILoggerTag {
        public class DynamicsLoggerTag : ILoggerTag { }

        public class DynamicsRawLoggerTag : ILoggerTag { }
    }
}
