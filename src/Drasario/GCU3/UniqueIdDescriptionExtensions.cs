using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3
{
    /// <summary>
    /// Looks a description up by its id in whichever loaded catalog holds descriptions of the asked
    /// type, when the caller knows the description type but not its catalog.
    /// </summary>
    public static class UniqueIdDescriptionExtensions
    {
        public static bool TryRetrieveDescription<t_description>(this UniqueId descriptionUid, out t_description description)
            where t_description : IDescription
        {
            description = default;

            // An invalid id gives false without touching the database, as the catalog lookup does.
            if (descriptionUid == UniqueId.Invalid || !DatabaseManager.HasInstance)
            {
                return false;
            }

            foreach (ICatalog catalog in DatabaseManager.Instance.GetCatalogs<ICatalog>())
            {
                IDatabaseData data = catalog != null ? catalog.GetDatabaseData() : null;
                if (data != null && typeof(t_description).IsAssignableFrom(data.GetDescriptionType())
                    && data.GetIDescription(descriptionUid) is t_description found)
                {
                    description = found;
                    return true;
                }
            }

            return false;
        }
    }
}
