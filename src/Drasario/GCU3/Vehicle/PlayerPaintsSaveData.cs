/*
 * Save data for the set of paint palette ids a player holds; the HashSet ignores duplicate adds,
 * and removing an absent id does nothing.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.Vehicle
{
    public sealed class PlayerPaintsSaveData : ISerializable
    {
        public IReadOnlyCollection<UniqueId> PaintPalettesId => _paintPalettesId;
   
        private HashSet<UniqueId> _paintPalettesId = new HashSet<UniqueId>();

        public void AddPaintPalette(UniqueId paintPaletteId)
        {
            _paintPalettesId.Add(paintPaletteId);
        }
        
        public void RemovePaintPalette(UniqueId paintPaletteId)
        {
            _paintPalettesId.Remove(paintPaletteId);
        }
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // Writes go through a list copy of the set; when reading, loaded ids are merged into
            // the set, so ids already present are kept rather than replaced.
            var contentCollection = new List<UniqueId>(_paintPalettesId);
            serializer.SerializeObjects(ref contentCollection, "PaintPalettes", parentDataVersion);

            if(serializer.IsReading())
                _paintPalettesId.UnionWith(contentCollection);
        }
    }
}
