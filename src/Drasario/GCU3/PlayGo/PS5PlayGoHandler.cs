/*
 * Implements IPlayGoHandler for PS5, where Initialize and Terminate both report false while
 * progress reads 1 and IsFinished is true. Content therefore counts as fully available even though
 * setup reports no success.
 */
using System.Threading.Tasks;

namespace Drasario.GCU3.PlayGo
{
    public sealed class PS5PlayGoHandler : IPlayGoHandler
    {
        /// <summary>
        /// Returning false reports initialization as not succeeded; the body never awaits, so the
        /// task completes at once.
        /// </summary>
        public async Task<bool> Initialize() => false;
        public async Task<bool> Terminate() => false;

        private async Task<bool> InstantiatePRX()
        {
            return false;
        }

        private async Task<bool> OpenPRX()
        {
            return false;
        }
        
        private async Task<bool> TerminatePRX()
        {
            return false;
        }

        private async Task<bool> ClosePRX()
        {
            return false;
        }

        public void Update() { }
        public async Task UpdateInfo() { }
        public float GetProgress() => 1f;
        public bool IsFinished() => true;

        public void Delete() { }
    }
}
