/*
 * Saves a batch of progression changes of type t_inputType in one call.
 */
using System.Collections.Generic;

namespace Drasario.Game.Objectives.Manager.Progression
{
    public interface IProgressionSaver<t_inputType>
    {
        void SaveChanges(List<t_inputType> changes);
    }
}
