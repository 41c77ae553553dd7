// Stand-in for the UniTask plug-in (Cysharp.Threading.Tasks): not the library; part files only import the
// namespace and call none of its members, so it holds one type, UniTask, that gives the namespace a being.
namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask { }
}
