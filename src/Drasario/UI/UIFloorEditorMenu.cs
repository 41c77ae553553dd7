/*
 * A floor editor menu with two callbacks, set only within the assembly: one for the selected floor
 * and one for a requested edition action.
 */
using Drasario.GCU3.Game.PerformanceShop;

using System;

using UnityEngine;
using UnityEngine.UI;

using Drasario.Core;
using Drasario.Core.UI;

using TMPro;

namespace Drasario.UI
{
    public class UIFloorEditorMenu : IMenu
    {

          public Action<FloorDescription> FloorSelected { get; internal set; }
          public Action<FloorEditionAction> ActionRequired { get; internal set; }
    }
}
