// Stand-in for the Unity engine (UnityEngine.ISerializationCallbackReceiver): not the engine; the callbacks around
// the engine's serialization.
namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}
