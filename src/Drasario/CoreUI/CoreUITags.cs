/*
 * Empty nested classes, each implementing ILoggerTag, forming a hierarchy of tag types under one
 * root.
 */
using Drasario.Common;

namespace Drasario.CoreUI
{
    public class CoreUITags : ILoggerTag
    {
        public class Inputs : ILoggerTag
        {
            public class Remapping : ILoggerTag
            {
            }
        }

        public class InputAction : ILoggerTag
        {
        }
    }
}
