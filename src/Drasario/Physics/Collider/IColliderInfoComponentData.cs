/*
 * Collider info data that is initialized with an integer ID and exposes it through ID.
 */
namespace Drasario.Physics.Collider
{
    public interface IColliderInfoComponentData
    {
        void Init(int id);
        int ID { get; }
    }
}
