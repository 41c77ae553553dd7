/*
 * List and dictionary types whose Reset clears all entries; Reset is virtual so subclasses can
 * reset extra state as well.
 */
using System.Collections.Generic;
namespace Drasario.Common
{
    // Resetable list
    public class ResetableList<Type> : List<Type>, IResetable
    {
        public virtual void Reset()
        {
            Clear();
        }
    }

    // Resetable dictionnary
    public class ResetableDictionary<TypeKey, TypeValue> : Dictionary<TypeKey, TypeValue>, IResetable
    {
        public virtual void Reset()
        {
            Clear();
        }
    }

}
