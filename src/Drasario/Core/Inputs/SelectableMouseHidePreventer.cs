using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Core.Inputs
{
    //=====================================================================================
    [RequireComponent(typeof(Selectable))]
    public class SelectableMouseHidePreventer : MonoBehaviour
    {
    }
}
