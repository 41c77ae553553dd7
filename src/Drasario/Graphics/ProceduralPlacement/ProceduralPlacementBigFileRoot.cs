/*
 * A table of contents root that holds the single procedural placement data node.
 */
using UnityEngine;
using Drasario.Serialization;
using Drasario.Streaming.BigFile;

namespace Drasario.Graphics.ProceduralPlacement
{
    public class ProceduralPlacementBigFileRoot : IBigFileRoot
    {
        public ProceduralPlacementBigFileData data;
        public ProceduralPlacementBigFileRoot(BigFile owner) : base(owner)
        {
        }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            // When reading, a new node owned by this big file is created, so SerializeObject has
            // an instance to fill.
            if (serializer.IsReading())
            {
                data = new ProceduralPlacementBigFileData(_owner);
            }

            serializer.SerializeObject<ProceduralPlacementBigFileData>(ref data, "Data", parentDataVersion);
        }
    }
}
