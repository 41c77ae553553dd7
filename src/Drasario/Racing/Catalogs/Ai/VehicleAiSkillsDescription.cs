/*
 * Serialized description of one named AI skills profile. It registers a SkillModifiersBlob built
 * from its profile and the owning catalog.
 */
using Drasario.Ai.DOTS;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs.Ai
{
    public class VehicleAiSkillsDescription : IDescription
    {
        public string Name => _name;
        public AiSkillsProfile Profile => _profile;
        [DtdSerializeField] private string _name = "Skill Profile";
        [DtdSerializeField] private AiSkillsProfile _profile = new AiSkillsProfile();
        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase, VehicleAiSkillsCatalog vehicleAiSkillsCatalog)
        {
            BlobifiableHelpers.TryAdd<SkillModifiersBlob>(new AiSkillsProfileBlobifiable(Profile, vehicleAiSkillsCatalog), blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase, VehicleAiSkillsCatalog vehicleAiSkillsCatalog)
        {
            // Builds a new wrapper around the same profile for removal rather than reusing the one
            // made at registration.
            BlobifiableHelpers.TryRemove<SkillModifiersBlob>(new AiSkillsProfileBlobifiable(Profile, vehicleAiSkillsCatalog), blobAssetDatabase);
        }
    }
}
