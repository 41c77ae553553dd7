/*
 * Save module settings for scores; CreateNew leaves the given save data unchanged.
 */
using Drasario.Common;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    [UseVisualElements]
    public sealed class GCU3ScoresSaveModuleSettings : ISaveModuleSettings
    {
        public void CreateNew(ref GCU3ScoresSaveData saveData)
        {
            
        }
    }
}
