/*
 * Abstract catalog data type that ties the generic description and configuration types to ladder
 * step and ladder configuration descriptions.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Game.Leagues
{
    public abstract class LeaguesCatalogData<t_description, t_configuration> : IConfigurationDatabaseData<t_description, t_configuration>
        where t_description : LadderStepDescription, new()
        where t_configuration : LadderConfigurationDescription, new()
    {
    }
}
