/*
 * Declares an empty marker attribute with no members or usage restrictions.
 */
namespace Drasario.Dtd
{
    public class DtdDontUndoRedo : System.Attribute
    {

    }
}
