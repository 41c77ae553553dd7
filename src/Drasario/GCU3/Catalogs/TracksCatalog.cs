using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
#if UNITY_EDITOR
using Drasario.Core.Editor;
using Drasario.Core.Localization.Editor;
#endif

namespace Drasario.GCU3.Catalogs
{
    public class TracksCatalog : IConfigurationBuildableCatalog<TracksCatalog, TracksCatalogData, TrackDescription, TracksCatalogConfiguration>, ITracksCatalog
    {
        public bool ContainsTrack(UniqueId trackUID)
        {
            return Data.HasDescription(trackUID);
        }

        public ITrack FindTrack(UniqueId trackUID)
        {
            return Data.GetDescription(trackUID);
        }
        
        //--------------------------------------------------------------------------------------------------------------
#region Editor
        //--------------------------------------------------------------------------------------------------------------

#if UNITY_EDITOR

        protected override void CheckStandardizeString()
        {
            EditorCatalogBuildTool.StandardizeString(this, nameof(TracksCatalog), "Track");
        }

        protected override void CollectLocalizingString(ILocalizingStringHandler handler, IConfigurationBuildableDatabaseData instance)
        {
            base.CollectLocalizingString(handler, instance);

            TrackDescription[] descriptions = (Data as ITracksCatalogData).GetAllDescriptions();
            foreach (TrackDescription description in descriptions)
                LocalizingStringHandlerHelpers.Add(handler, this, description.LocalizedName, $"{description.TrackName}-LocalizedName");
        }

#endif

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    }
}
