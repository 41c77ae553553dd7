// Stand-in for the DOTween plug-in (DG.Tweening): not the library; part files only import the namespace and call
// no tween, so this holds the global controller alone, with no tween running.
namespace DG.Tweening
{
    public static class DOTween
    {
        /// <summary>Kills every running tween; there are none, so the count is 0.</summary>
        public static int KillAll(bool complete = false) => 0;
    }
}
