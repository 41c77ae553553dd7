/*
 * Implements IPlayGoHandler as a no-op that reports success for initialize and terminate, full
 * progress (1) and a finished state at once.
 */
using System.Threading.Tasks;

namespace Drasario.GCU3.PlayGo
{
    public sealed class DefaultPlayGoHandler : IPlayGoHandler
    {
        public void Delete() { }
        public async Task<bool> Terminate() => await Task.FromResult(true);
        public async Task<bool> Initialize() => await Task.FromResult(true);
        public void Update() { }
        public async Task UpdateInfo() { await Task.CompletedTask; }
        public float GetProgress() => 1f;
        public bool IsFinished() => true;
    }
}
