/*
 * Pairs an integer catalog type with the raw catalog JSON string; both are set only by the
 * constructor, which always overwrites the -1 default.
 */
namespace Drasario.Core.Network
{
    public class RuntimeTypedCatalogDTO : RuntimeJsonDTO
    {
        string _catalogJsonString;
        public string catalogJsonString
        {
            get
            {
                return _catalogJsonString;
            }
        }

        int _type = -1;
        public int type
        {
            get
            {
                return _type;
            }
        }

        public RuntimeTypedCatalogDTO(int type, string catalogJsonString)
        {
            _type = type;
            _catalogJsonString = catalogJsonString;
        }
    }
}
