using Drasario.Core.UI;
using Drasario.CoreUI.Popup;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Basic ui for two button popup
    /// </summary>
    public sealed class GCU3TwoButtonsBasicPopup : IGCU3TwoButtonsPopup
    {
        
    }
    
}
