/*
 * Graphic domains of a part type; None is first and the default.
 */
namespace Drasario.Racing.Catalogs
{
    public enum PartTypeGraphicDomain
    {
        None,
        Frame,
        Wheel,
        Interior,
        Pilot,
        Roof,
        SteeringWheel
    }
}
