/*
 * Non-blocking boot step whose processing only yields once before being marked done.
 */
using System;
using System.Threading.Tasks;

namespace Drasario.Core.Boot
{
    public class SetupLoggerStep : IBootStep
    {
        private const string LOG_EXT = "zip";

        #region Constructor

        /// <summary>
        /// Passing true lets the sequence move on without awaiting this step.
        /// </summary>
        public SetupLoggerStep()
            : base("Setup the logger", true)
        { }

        #endregion

        #region Methods

        protected override async Task InternalProcess()
        {
            await Task.Yield();
        }

        #endregion
    }
}
