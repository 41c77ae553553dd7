/*
 * Generic wrapper pairing any exported value with a uint CurFrame counter.
 */
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.Physics.Dynamics
{
    public struct ExportInfosFrame<t_infos>
    {
        public t_infos ExportInfos;
        public uint CurFrame;
    }
}
