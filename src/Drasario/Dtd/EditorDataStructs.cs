/*
 * Declares two empty subclasses of Serialization.DtdSerializeField that add no members.
 */
using UnityEngine;

namespace Drasario.Dtd
{
    public class DtdEditorSerializeField : Serialization.DtdSerializeField
    {
    }

    public class DtdEditorSerializeFieldNotInBuild : Serialization.DtdSerializeField
    {
    }
}
