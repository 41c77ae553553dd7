// Stand-in for the DOTween plug-in (DG.Tweening): not the library; part files only import the namespace and call
// no tween, so one type holds the namespace.
namespace DG.Tweening
{
    public static class DOTween { }
}
