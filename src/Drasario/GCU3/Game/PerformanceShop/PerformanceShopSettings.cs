/*
 * Serialized grid settings of a shop: grid size and world origin, the expansion type with its
 * extension sizes, and the default layout asset. GridMigrationDatas reads the sizes and expansion
 * data to detect changes, and it writes the expansion type as its integer value. Equals compares
 * every field, including the contents of the referenced layout.
 */
using Drasario.Common;
using UnityEngine;
using System;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Wrapper class to serialize grid settings.
    /// </summary>
    [Serializable]
    [UseVisualElements]
    public class PerformanceShopSettings
    {
        /// <summary>
        /// Its single member has the explicit value 0, which is the integer stored in the expansion
        /// text and cast back when that text is read.
        /// </summary>
        public enum ShopExpansionType
        {
            ConstructibleExtensions     = 0,
        }

        [SerializeField]
        private int             _gridSizeX                  = 30;
        public int              GridSizeX                   {get{ return _gridSizeX;}}

        [SerializeField]
        private int             _gridSizeZ                  = 30;
        public int              GridSizeZ                   {get{ return _gridSizeZ;}}

        [SerializeField]
        private Vector3         _gridOrigin                 = Vector3.zero;
        public Vector3          GridOrigin                  {get{ return _gridOrigin;}}

        [SerializeField]
        private ShopExpansionType     _expansionType            = ShopExpansionType.ConstructibleExtensions;
        public ShopExpansionType      ExpansionType             {get{ return _expansionType;}}

        /// <summary>
        /// Extension sizes along X and Z, 6 each by default, read only when the expansion type is
        /// ConstructibleExtensions.
        /// </summary>
        [SerializeField]
        private int           _extensionsSizeX            = 6;
        public int            ExtensionsSizeX             {get{ return _extensionsSizeX;}}

        [SerializeField]
        private int           _extensionsSizeZ            = 6;
        public int            ExtensionsSizeZ             {get{ return _extensionsSizeZ;}}

        [SerializeField]
        private PerformanceShopDefaultLayoutSettings _defaultLayoutSettings;
        public PerformanceShopDefaultLayoutSettings  DefaultLayoutSettings {get{ return _defaultLayoutSettings;}}

        public override bool Equals(object obj)
        {
          if(obj == null || GetType() != obj.GetType())
          {
              return false;
          }

          PerformanceShopSettings o = obj as PerformanceShopSettings;

          // Vector3.Equals(object) compares components exactly, unlike the approximate ==
          // operator. The layout is compared through PerformanceShopDefaultLayoutSettings.Equals,
          // so two distinct assets with the same contents match.
          if( !_gridSizeX.Equals(o._gridSizeX)
          ||  !_gridSizeZ.Equals(o._gridSizeZ)
          ||  !_gridOrigin.Equals(o._gridOrigin)
          ||  !_expansionType.Equals(o._expansionType)
          ||  !_extensionsSizeX.Equals(o._extensionsSizeX)
          ||  !_extensionsSizeZ.Equals(o._extensionsSizeZ)
          ||  !_defaultLayoutSettings.Equals(o._defaultLayoutSettings))
          {
              return false;
          }

          return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
