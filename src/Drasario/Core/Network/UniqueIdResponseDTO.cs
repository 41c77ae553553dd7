/*
 * Parses a JSON list of objects that each carry an id into a flat int array.
 */
using System.Collections.Generic;

namespace Drasario.Core.Network
{
    public class UniqueIdResponseDTO : RuntimeJsonDTO
    {
        private int[] _ids;

        public int[] Ids => _ids;

        public UniqueIdResponseDTO(string jsonString) 
        {
            var uniqueIdResponseDTO = ToResponseObject<List<UniqueId>>(jsonString);
            var count = uniqueIdResponseDTO?.Count ?? 0;
            // A null parse or an empty list leaves Ids null rather than an empty array, which is
            // what callers test for.
            if (count == 0)
            {
                return;
            }

            _ids = new int[count];
            for (var i = 0; i < count; i++)
            {
                _ids[i] = uniqueIdResponseDTO[i].id;
            }
        }

        public class UniqueId
        {
            public int id;
        }
    }
}
