/*
 * Wraps a single object of any type. Obj reads it, and it is set only at construction.
 */
namespace Drasario.Core.Savegame
{
    public class SavegameParameter
    {
        object _obj;

        public object Obj => _obj;

        public SavegameParameter(object obj)
        {
            this._obj = obj;
        }
    }
}
