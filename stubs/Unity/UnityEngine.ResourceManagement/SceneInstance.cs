// Stand-in for Unity's Addressables package (UnityEngine.ResourceManagement.ResourceProviders.SceneInstance): not
// the package; the scene that an Addressables scene load gave, as the engine stand-in's SceneManager loaded it.
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        internal AsyncOperation m_Operation;

        public Scene Scene { get; internal set; }

        public override int GetHashCode() => Scene.GetHashCode();
        public override bool Equals(object obj) => obj is SceneInstance other && other.Scene.Equals(Scene);
    }
}
