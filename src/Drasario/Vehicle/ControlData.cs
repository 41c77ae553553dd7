/*
 * Base contract for control configuration: cloning, deserialization and removal hooks, and
 * native-curve creation.
 */
namespace Drasario.Vehicle
{
    public abstract class ControlData : IData
    {
        public abstract void Clone(IData data);

        public abstract void OnPostDeserialize();

        public abstract void OnPreRemove();

        public abstract void CreateNativeCurves();
    }
}
