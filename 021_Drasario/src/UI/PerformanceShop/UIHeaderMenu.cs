using System;
using Drasario.Core.UI;
using Drasario.Common;

namespace Drasario.UI.PerformanceShop
{
    /// <summary>
    /// Menu of the Performance Shop header
    /// </summary>
    public class UIHeaderMenu : IMenu
    {
        /// <summary>
        /// Flags of different elements to display in the header
        /// </summary>
        [Flags]
        public enum DisplayFlags
        {
            /// <summary>
            /// SeeOnly is zero, so a flag test against it is always false. Everything sets all
            /// bits, so it includes flags added later.
            /// </summary>
            SeeOnly = 0,
            Wallet = 1 << 0,
            SwapBackForMap = 1 << 1,
            PlayerInfo = 1 << 2,
            Everything = int.MaxValue,
        }

        #region Bindings
        Preventer<System.Object> _pausePreventer = new Preventer<System.Object>();
        public Preventer<System.Object> PausePreventer { get => _pausePreventer; }
        #endregion

        #region Observers
        protected override void OnDestroy()
        {
            if (_pausePreventer != null)
            {
                ((IPreventer<System.Object>)_pausePreventer).Delete();
                _pausePreventer = null;
            }

            base.OnDestroy();
        }
        #endregion
    }
}
