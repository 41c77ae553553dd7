/*
 * A uniquely identified topology with an internal name, a scene name and a localized name.
 */
using Drasario.Core;
using Drasario.Core.Localization;

namespace Drasario.Racing.Catalogs
{
    public interface ITopology : IUnique
    {
        string TopologyName { get; }
        string SceneName { get; }
        LocalizedString LocalizedName { get; }
    }
}
