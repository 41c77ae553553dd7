/*
 * Base for actions run once on demand, plus a debug action that writes its serialized text to the
 * Unity console after a "Log : " prefix.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Game.OnBoarding
{
    public abstract class IInstantAction
    {
        public abstract void PerformAction();
    }

    #region DEBUG INSTANT ACTIONS

    //=============================================================================================================================================
    [MenuPath("Debug/Debug Log")]
    public class DebugLoggerAction : IInstantAction
    {
        /// <summary>
        /// Defaults to empty, in which case the logged line is only the prefix.
        /// </summary>
        [DtdSerializeField]
        private string _text = string.Empty;

        //============================================================
        public override void PerformAction()
        {
            Debug.Log("Log : " + _text);
        }
    };

    #endregion
}
