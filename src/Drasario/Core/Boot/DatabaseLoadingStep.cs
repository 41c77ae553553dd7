using System.Threading.Tasks;
using Drasario.Core.FileSystem;

namespace Drasario.Core.Boot
{
    /// <summary>
    /// The database loading step runs the loading operation of the database manager.
    /// </summary>
    public class DatabaseLoadingStep : IBootStep
    {
        public DatabaseLoadingStep() : base("Database loading")
        {
        }

        protected override async Task InternalProcess()
        {
            // Passes false to the loading operation; the step ends only when that loading
            // completes.
            await DatabaseManager.Instance.LoadingOperation(false);
        }
    }
}
