// Stand-in for the Rewired input plug-in (Rewired.ReInput): not the plug-in; one part file imports the namespace without calling it, so one type holds the namespace.
namespace Rewired
{
    public static class ReInput { }
}
