// Stand-in for the Rewired input plug-in (Rewired.ReInput): not the plug-in; one part file imports the namespace without calling it, and the plug-in is never ready.
namespace Rewired
{
    public static class ReInput
    {
        public static bool isReady => false;
    }
}
