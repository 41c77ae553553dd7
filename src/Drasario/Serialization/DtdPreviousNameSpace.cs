/*
 * Attribute holding one name string, fixed at construction and exposed through Name.
 */
using System;

namespace Drasario.Serialization
{
    public class DtdPreviousNameSpace : Attribute
    {
        private readonly string _name;

        public string Name => _name;

        public DtdPreviousNameSpace(string name)
        {
            _name = name;
        }
    }
}
