/*
 * Declares empty nested classes that implement Common.ILoggerTag; none of them has members, so
 * each acts only as a distinct type.
 */
using Unity.Transforms;
using UnityEngine.Jobs;

namespace Drasario.Ai.DOTS
{
    internal class AiLoggerTag : Common.ILoggerTag
    {
        public class ManagerTag : Common.ILoggerTag
        {
        }

        public class FactoryTag : Common.ILoggerTag
        {
        }

        public class SystemGroupTag : Common.ILoggerTag
        {
        }

        public class SystemJobTag : Common.ILoggerTag
        {
        }
    }
}
