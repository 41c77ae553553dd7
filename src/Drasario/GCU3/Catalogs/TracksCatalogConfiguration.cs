/*
 * Marks tracks that cannot be run reversed; every track not listed is reversible.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public class TracksCatalogConfiguration : IDescription
    {
        /// <summary>
        /// Links to TrackDescription entries. An empty list makes every track reversible, and
        /// listing an id twice has the same effect as listing it once.
        /// </summary>
        [DtdSerializeField]
        [UniqueIdLinker(typeof(TrackDescription))]
        List<UniqueId> _nonReversibleTracks = new List<UniqueId>();

        //--------------------------------------------------------------------------------------------------------------
#region Implementation
        //--------------------------------------------------------------------------------------------------------------

        public bool IsTrackReversible(UniqueId trackId)
        {
            // Searches the list linearly on each call.
            return !_nonReversibleTracks.Contains(trackId);
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    }
}
