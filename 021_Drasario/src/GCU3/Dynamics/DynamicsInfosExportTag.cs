using Unity.Entities;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Marks a dynamics entity whose infos are exported each frame (traffic cars and cars built
    /// with useDynamicsInfosExport).
    /// </summary>
    public struct DynamicsInfosExportTag : IComponentData
    {
    }
}
