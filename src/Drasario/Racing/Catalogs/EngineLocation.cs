/*
 * Where the engine sits in a vehicle; Front is zero and the default.
 */
namespace Drasario.Racing.Catalogs
{
    public enum EngineLocation
    {
        Front = 0,
        Rear = 1
    }
}
