// The engine stand-in keeps its state in statics (one engine per process), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Drasario.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// Prefs, saves and the kept database go to a folder of this run under the system's temporary
        /// folder (Application's DRASARIO_DATA), never to the user's own data; it is removed at exit.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseATemporaryFolder()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "drasario-tests-" + System.Guid.NewGuid().ToString("N"));
            System.Environment.SetEnvironmentVariable("DRASARIO_DATA", folder);
            System.AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                try { System.IO.Directory.Delete(folder, true); } catch (System.IO.IOException) { }
            };
        }
    }
}
