/*
 * Carries a list of JSON description objects and one configuration object; the list has only a
 * getter, so callers fill the list created here in place.
 */
using System.Collections.Generic;

namespace Drasario.Core.Network
{
    public class RuntimeCatalogDTO : RuntimeJsonDTO
    {
        List<JsonDTO> _jsonDescriptions = new List<JsonDTO>();
        public List<JsonDTO> jsonDescriptions
        {
            get { return _jsonDescriptions; }
        }

        JsonDTO _configuration;
        public JsonDTO configuration
        {
            set
            {
                _configuration = value;
            }
            get
            {
                return _configuration;
            }
        }
    }
}
