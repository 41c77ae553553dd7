/*
 * Maps a points total to a ladder step from the catalog's loaded descriptions, each step covering
 * LowerBound inclusive to HigherBound exclusive. Steps are tested in list order and the first
 * match wins.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Game.Leagues
{
    public abstract class LadderCatalog<t_data, t_description, t_configuration> : IConfigurationBuildableCatalog<LadderCatalog<t_data, t_description, t_configuration>, t_data, t_description, t_configuration>
        where t_data : IConfigurationDatabaseData<t_description, t_configuration>, new()
        where t_description : LadderStepDescription, new()
        where t_configuration : LadderConfigurationDescription, new()
    {
        public t_description GetLadderStep(int points)
        {
            int currentLadderStepIndex = GetLadderStepIndex(points);

            // -1 comes only from an empty step list; default is then null for these class types.
            if (currentLadderStepIndex == -1)
            {
                return default;
            }

            return Data.Descriptions[currentLadderStepIndex];
        }

        public int GetLadderStepIndex(int points)
        {
            System.Collections.Generic.List<t_description> descriptionList = Data.Descriptions;

            int nbStep = descriptionList.Count;
            if (nbStep == 0)
            {
                Common.Logger.LogError(GetType().Name, "No step found: Step list is empty.");
                return -1;
            }

            for (int stepIndex = 0; stepIndex < nbStep; stepIndex++)
            {
                // Half-open ranges: with steps [0,100) and [100,200), 100 maps to index 1 and 99
                // to index 0.
                if (points >= descriptionList[stepIndex].LowerBound && points < descriptionList[stepIndex].HigherBound)
                {
                    return stepIndex;
                }
            }

            // Points in no range fall back to the last step, so with the steps above both 500 and
            // -5 give index 1.
            return nbStep - 1;
        }
    }
}
