/*
 * Catalog contract exposing loading and loaded flags and an async load taking a loading type.
 */
using System.Threading.Tasks;

namespace Drasario.Core.FileSystem
{
    public interface IBaseCatalog
    {
        bool IsCatalogLoaded { get; }
        bool IsLoading { get; }
        Task LoadAsync(ICatalog.LoadingType loadingType);
    }
}
