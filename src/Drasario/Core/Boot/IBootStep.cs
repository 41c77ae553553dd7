using System.Threading.Tasks;
using Drasario.Common;

namespace Drasario.Core.Boot
{
    /// <summary>
    /// Defines a step in the boot of the game.
    /// </summary>
    public abstract class IBootStep
    {
        #region Instance members
        
        #region Initialization

        /// <summary>
        /// The Name of the boot step.
        /// </summary>
        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Wether or not the boot step in in the process of being proceed, or is already proceed.
        /// </summary>
        private bool _isDone = false;
        public bool IsDone
        {
            get { return _isDone; }
        }

        // Is the step is running asynchrously
        private bool _isNonBlocking;

        /// <summary>
        /// If the step is Not beeing waited before going to the next step
        /// </summary>
        public bool IsNonBlocking
        {
            get { return _isNonBlocking; }
        }

        /// <summary>
        /// isNonBlocking decides whether the sequence awaits this step or only keeps its task for
        /// the cleanup pass.
        /// </summary>
        protected IBootStep(string name, bool isNonBlocking = false)
        {
            _name = name;
            _isNonBlocking = isNonBlocking;
        }

        #endregion

        /// <summary>
        /// IsDone turns true only after InternalProcess completes without throwing; on failure it
        /// stays false.
        /// </summary>
        public async Task Process()
        {
            IDrasarioLogger.Log<CoreTags.Boot>($"Boot step - {_name}....[START]");
            await InternalProcess();
            IDrasarioLogger.Log<CoreTags.Boot>($"Boot step - {_name}....[END]");
            _isDone = true;
        }

        protected abstract Task InternalProcess();

        #endregion
    }
}
