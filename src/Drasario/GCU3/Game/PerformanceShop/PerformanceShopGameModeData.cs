/*
 * Holds what a performance shop session runs with. This is the owner's save data, the grid
 * settings and permission flags read from it, a country id, a cinematic intro flag and a list of
 * permission filters. Startup states are stored in the same filter list because StartupState
 * derives from PermissionFilter. Delete deletes every filter, drops the list and the owner
 * profile, then calls the base class.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Drasario;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;

using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class PerformanceShopGameModeData : GCU3GameModeData, ICountryGameModeData
    {
        private string _ownerProfileLogin = String.Empty;
        
        private GCU3PerformanceShopSaveData _ownerProfile = null;
        
        private PerformanceShopGridSettings _gridSettings = null;
        
        private PermissionFlags _permissions = PermissionFlags.SeeOnly;
        
        /// <summary>
        /// Set to null by Delete, so AddFilter, RemoveFilter, RemoveFiltersOfType and
        /// RetrieveFilters must not be called on a deleted instance.
        /// </summary>
        private List<PermissionFilter> _filters = new List<PermissionFilter>();

        bool _allowCinematicIntro = false;

        [Serializable]
        public enum MultiPlayerMode
        {
            SinglePlayer = 0,
            TwoPlayers = 1,
            ThreePlayers = 2,
            FourPlayers = 3,
            Count,
        };

        public GCU3PerformanceShopSaveData OwnerProfile
        {
            get { return this._ownerProfile; }
            set { this._ownerProfile = value; }
        }

        public PerformanceShopGridSettings GridSettings
        {
            get { return this._gridSettings; }
            set { this._gridSettings = value; }
        }

        public string OwnerProfileLogin
        {
            get { return this._ownerProfileLogin; }
            set { this._ownerProfileLogin = value; }
        }

        public PermissionFlags Permissions
        {
            get { return this._permissions; }
            set { this._permissions = value; }
        }

        public bool AllowCinematicIntro
        {
            get { return _allowCinematicIntro; }
            set { _allowCinematicIntro = value; }
        }

        /// <summary>
        /// saveData must not be null because its members are read here. Assigning Permissions or
        /// GridSettings later changes only this object's fields and not the save data's properties.
        /// </summary>
        public PerformanceShopGameModeData(GCU3PerformanceShopSaveData saveData, UniqueId countryId, bool allowCinematicIntro = false)
        {
            this._ownerProfile = saveData;
            this._permissions = saveData.PerformanceShopPermissionsFlags;
            this._gridSettings = saveData.DefaultGridSettings;
            this._allowCinematicIntro = allowCinematicIntro;
            this._countryId = countryId;
        }

        public override void Delete()
        {
            if (_filters != null)
            {
                foreach(var filter in _filters)
                {
                    if (filter != null)
                        filter.Delete();
                }
                _filters.Clear();
                _filters = null;
            }

            this._ownerProfile = null;
            base.Delete();
        }

        public void AddFilter(PermissionFilter filter)
        {
            _filters.Add(filter);
        }

        /// <summary>
        /// Passing delete as false lets the caller remove a filter and keep using it. Only the
        /// first occurrence is removed. A filter that is not in the list returns false and is not
        /// deleted.
        /// </summary>
        public bool RemoveFilter(PermissionFilter filter, bool delete = true)
        {
            if (_filters.Remove(filter))
            {
                if (delete)
                    filter.Delete();
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Compares exact runtime types, so instances of subclasses of the given type are kept.
        /// Unlike RemoveFilter, the removed filters are not deleted.
        /// </summary>
        public void RemoveFiltersOfType(Type startuStateType)
        {
            _filters.RemoveAll(f => f.GetType() == startuStateType);
        }

        public List<T_FilterType> RetrieveFilters<T_FilterType>() where T_FilterType : PermissionFilter
        {
            return _filters.ConvertAllSubClassOf<T_FilterType>();
        }

        /// <summary>
        /// Returns SinglePlayer in every case, whatever the session state.
        /// </summary>
        public MultiPlayerMode GetMultiPlayerMode()
        {
            return MultiPlayerMode.SinglePlayer;
        }

        private UniqueId _countryId = UniqueId.Invalid;
        public UniqueId CountryId => _countryId;
    }
}
