using Drasario.GCU3.Dynamics;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Description for <see cref="ExtraFrictionAIContextData"/>.
    /// </summary>
    public class ExtraFrictionAIContextDescription
        : IContextDescription<ExtraFrictionAIContextData>
    {
    }
}
