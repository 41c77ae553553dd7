/*
 * Works out how saved shop data must move when a shop's grid or expansion settings change. The
 * constructor reads the new sizes and expansion data from the owner profile's
 * PerformanceShopSettings. Previous values start at zero and ConstructibleExtensions, and
 * SetExpansionTypeDatasFromJSON restores the previous expansion data from the '$'-separated text
 * that ExpansionTypeDatasToJSON writes. HasChanged and HasExpansionChanged compare previous values
 * with new ones, and HandleBuildingMigration shifts each building profile's main cell by the
 * difference in grid size. Any expansion type value other than ConstructibleExtensions throws
 * NotImplementedException.
 */
using System;
using System.Text;

using Drasario.Core;
using Drasario.Core.Network;

namespace Drasario.GCU3.Game.PerformanceShop
{

    /// <summary>
    /// Utility class to handle the grid migration according to new settings.
    /// </summary>
    public class GridMigrationDatas
    {
        /// <summary>
        /// Separates the fields of the expansion text. Neither the integer type nor the integer
        /// sizes can contain this character, so splitting on it is unambiguous.
        /// </summary>
        private static readonly char DataSeparator                                  = '$';

        private int                 _previousGridXSize                              = 0;
        public int                  PreviousGridXSize                               {get{ return _previousGridXSize;}}

        private int                 _previousGridZSize                              = 0;
        public int                  PreviousGridZSize                               {get{ return _previousGridZSize;}}

        private int                 _newGridXSize                                   = 0;
        public int                  NewGridXSize                                    {get{ return _newGridXSize;}}

        private int                 _newGridZSize                                   = 0;
        public int                  NewGridZSize                                    {get{ return _newGridZSize;}}

        private PerformanceShopSettings.ShopExpansionType     _previousExpansionType            = PerformanceShopSettings.ShopExpansionType.ConstructibleExtensions;
        public PerformanceShopSettings.ShopExpansionType      PreviousExpansionType             {get{ return _previousExpansionType;}}

        private PerformanceShopSettings.ShopExpansionType     _newExpansionType                 = PerformanceShopSettings.ShopExpansionType.ConstructibleExtensions;
        public PerformanceShopSettings.ShopExpansionType      NewExpansionType                  {get{ return _newExpansionType;}}

        private int                 _previousExtensionXSize                         = 0;
        public int                  PreviousExtensionXSize                          {get{ return _previousExtensionXSize;}}

        private int                 _previousExtensionZSize                         = 0;
        public int                  PreviousExtensionZSize                          {get{ return _previousExtensionZSize;}}

        private int                 _newExtensionXSize                              = 0;
        public int                  NewExtensionXSize                               {get{ return _newExtensionXSize;}}

        private int                 _newExtensionZSize                              = 0;
        public int                  NewExtensionZSize                               {get{ return _newExtensionZSize;}}

        /// <summary>
        /// Positive when the grid grew. Example: a previous size of 30 and a new size of 36 give 6,
        /// so every building's MainCellX rises by 6.
        /// </summary>
        public int                   MigrationGridXOffset                           {get{ return NewGridXSize - PreviousGridXSize;}}
        public int                   MigrationGridZOffset                           {get{ return NewGridZSize - PreviousGridZSize;}}

        /// <summary>
        /// Counts as a change in HasChanged even when all sizes match.
        /// </summary>
        private bool                _oldSerialization                               = false;

        private PerformanceShopSettings _shopSettings                               = null;
        public PerformanceShopSettings ShopSettings                                 {get{ return _shopSettings;}}

        /// <summary>
        /// Previous values are not read here, so until they are set the offsets equal the new
        /// sizes.
        /// </summary>
        public GridMigrationDatas(GTSProfile.IGTSJobsOwnerProfile ownerProfile)
        {
            _shopSettings                                                           = PerformanceShopHelper.GetPerformanceShopSettings(ownerProfile);
            _newGridXSize                                                           = _shopSettings.GridSizeX;
            _newGridZSize                                                           = _shopSettings.GridSizeZ;
            _newExpansionType                                                       = _shopSettings.ExpansionType;
            _newExtensionXSize                                                      = _shopSettings.ExtensionsSizeX;
            _newExtensionZSize                                                      = _shopSettings.ExtensionsSizeZ;
        }

        /// <summary>
        /// Despite the name, the output is plain text: the expansion type as its integer, followed
        /// by '$'-separated extension sizes. Example: default settings give "0$6$6". It reads
        /// _shopSettings, so it always describes the new settings.
        /// </summary>
        public string ExpansionTypeDatasToJSON()
        {
            StringBuilder sb = new StringBuilder ();
            sb.Append(((int)_shopSettings.ExpansionType).ToString());

            if(_shopSettings.ExpansionType == PerformanceShopSettings.ShopExpansionType.ConstructibleExtensions)
            {
                sb.AppendFormat("{0}{1}{2}{3}"  , DataSeparator
                                                , _shopSettings.ExtensionsSizeX
                                                , DataSeparator
                                                , _shopSettings.ExtensionsSizeZ);
            }
            else
            {
                throw new System.NotImplementedException();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Handle the migration of saved content in a Building profiles collection according to new target grid.
        /// </summary>
        public bool HandleBuildingMigration(ref DirtyList < GTSProfile.GTSBuildingProfile > buildingProfiles)
        {
            bool migrated = true;

            int xOffset = MigrationGridXOffset;
            int zOffset = MigrationGridZOffset;

            // When both offsets are zero the loop is skipped. Otherwise every building moves by
            // the same amount, which keeps their positions relative to each other.
            if(xOffset != 0 || zOffset != 0)
            {
                for(int i = 0 ; i < buildingProfiles.Count ; ++i)
                {
                    buildingProfiles[i].MainCellX += xOffset;
                    buildingProfiles[i].MainCellZ += zOffset;
                }
            }

            if(HasExpansionChanged())
            {
                if(NewExpansionType == PerformanceShopSettings.ShopExpansionType.ConstructibleExtensions)
                {
                    for(int i = 0 ; i < buildingProfiles.Count ; ++i)
                    {
                    }
                }
            }

            return migrated;
        }

        /// <summary>
        /// Marks the cell as bought and gives it the floor description, with ref letting the change
        /// reach the caller's cell.
        /// </summary>
        private void GiveCell(ref GTSProfile.GTSGridCellProfile cellProfile, UniqueId floorUID)
        {
            cellProfile.Purchased = true;
            cellProfile.DescriptionUID = floorUID;
        }

        /// <summary>
        /// Example: the same 30 by 30 grid and the same extensions still report a change while
        /// _oldSerialization is set.
        /// </summary>
        public bool HasChanged()
        {
            return (NewGridXSize != PreviousGridXSize
                    || NewGridZSize != PreviousGridZSize
                    || HasExpansionChanged()
                    || _oldSerialization);
        }

        /// <summary>
        /// A change of type alone is enough. When both sides are ConstructibleExtensions, the
        /// extension sizes decide.
        /// </summary>
        public bool HasExpansionChanged()
        {
            if(NewExpansionType != PreviousExpansionType)
            {
                return true;
            }

            if(NewExpansionType == PerformanceShopSettings.ShopExpansionType.ConstructibleExtensions)
            {
                return NewExtensionXSize != PreviousExtensionXSize
                    || NewExtensionZSize != PreviousExtensionZSize;
            }
            else
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Inverse of ExpansionTypeDatasToJSON. Example: "0$6$8" sets type 0, X 6 and Z 8 and
        /// returns true, while "0$6" sets the type but returns false. Fields are written as each
        /// part parses, so a failure partway through leaves the earlier fields updated.
        /// </summary>
        private bool SetExpansionTypeDatasFromJSON(string expansionTypeDatas)
        {
            string[] datas = expansionTypeDatas.Split(DataSeparator);

            int dataRead;
            // string.Split returns at least one element, so a text that does not start with a
            // number fails here and returns false without touching any field.
            if(datas.Length > 0 && int.TryParse(datas[0],out dataRead))
            {
                _previousExpansionType = (PerformanceShopSettings.ShopExpansionType)dataRead;

                if(_previousExpansionType == PerformanceShopSettings.ShopExpansionType.ConstructibleExtensions)
                {
                    if(datas.Length == 3 && int.TryParse(datas[1],out dataRead))
                    {
                        _previousExtensionXSize = dataRead;
                        
                        if(int.TryParse(datas[2],out dataRead))
                        {
                            _previousExtensionZSize = dataRead;
                            return true;
                        }
                    }
                }
                else
                {
                    throw new System.NotImplementedException();
                }
            }

            return false;
        }
    }
}
