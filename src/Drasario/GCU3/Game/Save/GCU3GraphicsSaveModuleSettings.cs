/*
 * Prepares the graphics save data for a new save by restoring the current machine's default
 * profile.
 */
using Drasario.Common;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    [UseVisualElements]
    public sealed class GCU3GraphicsSaveModuleSettings : ISaveModuleSettings
    {
        public void CreateNew(ref GCU3GraphicsSaveData saveData)
        {
            saveData.SetDefaultValue();
        }
    }
}
