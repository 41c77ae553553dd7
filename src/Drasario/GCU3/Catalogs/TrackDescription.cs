/*
 * Catalog entry for one race track: names, topology link, scene, markers, length, lap count in
 * free mode, addressable layout, background and cinematic assets, and a reversal flag. The fields
 * are serialized data exposed through read-only properties. GetName is the only logic and picks
 * the display name.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Markers;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    [UseVisualElements]
    public sealed class TrackDescription : IDescription, ITrack
    {
        /// <summary>
        /// Fallback display name, returned by GetName when the localized text is missing or empty.
        /// </summary>
        [DtdSerializeField]
        [Tooltip("Not displayed during gameplay unless localized name is empty")]
        string _trackName = "New track";
        /// <summary>
        /// Links to a TopologyDescription; stays UniqueId.Invalid until set in data.
        /// </summary>
        [DtdSerializeField]
        [UniqueIdLinker(typeof(TopologyDescription))]
        UniqueId _topology = UniqueId.Invalid;
        [DtdSerializeField]
        [Scene(getValueFromSceneManager: true)]
        string _trackScene = string.Empty;
        [DtdSerializeField]
        [Tooltip("Remove this field when tracks are unlocked through progression")]
        bool _ignoreForQuickEvents;
        [DtdSerializeField]
#pragma warning disable 618
        [DtdFormerlySerializedAs("_raceMarkers")]
#pragma warning restore 618
        List<RaceMarkerData> _markers = new List<RaceMarkerData>();
        [DtdSerializeField]
        Distance _trackLength;
        [DtdSerializeField]
        AddressableReference _trackLayoutRef = AddressableReference.Default;
        [DtdSerializeField]
        AddressableReference _trackBackgroundRef = AddressableReference.Default;
        [DtdSerializeField]
        [Tooltip("Is this track consider as a long track ?")]
        int _lapCountInFreeMode = 1;
        [DtdSerializeField]
        [Tooltip("Displayed in gameplay, Track Name as backup")]
        LocalizedString _localizedName = new LocalizedString();
        [DtdSerializeField]
        bool _isReversedTrack;
        [DtdSerializeField]
        [UniqueIdLinker(typeof(RaceMarkerModelSet))]
        UniqueId _raceMarkerModelSetId = UniqueId.Invalid;
        [DtdSerializeField]
        AddressableReference _raceCinematicIntroAssetRef = AddressableReference.Default;
        [DtdSerializeField]
        AddressableReference _raceCinematicEndAssetRef = AddressableReference.Default;

        public string TrackName => _trackName;
        public UniqueId Topology => _topology;
        public string TrackSceneName => _trackScene;
        public LocalizedString LocalizedName => _localizedName;
        /// <summary>
        /// Returns the live list, so callers that modify it change this description.
        /// </summary>
        public List<RaceMarkerData> RaceMarkers => _markers;
        public Distance TrackLength => _trackLength;
        public AddressableReference TrackLayoutRef => _trackLayoutRef;
        public AddressableReference TrackBackgroundRef => _trackBackgroundRef;
        public bool IgnoreForQuickEvents => _ignoreForQuickEvents;
        public int LapCountInFreeMode => _lapCountInFreeMode;
        public bool IsReversedTrack => _isReversedTrack;
        public UniqueId RaceMarkerModelSetId => _raceMarkerModelSetId;
        public AddressableReference RaceCinematicIntroAssetRef => _raceCinematicIntroAssetRef;
        public AddressableReference RaceCinematicEndAssetRef => _raceCinematicEndAssetRef;

        /// <summary>
        /// A null LocalizedString is treated like empty text. Example: with empty localized text
        /// and the default track name, the result is "New track".
        /// </summary>
        public string GetName()
        {
            string localizedName = string.Empty;

            if (_localizedName != null)
                localizedName = _localizedName.Text;

            // Any non-empty localized text wins over the track name.
            return !String.IsNullOrEmpty(localizedName) ? localizedName : _trackName;
        }
    }
}
