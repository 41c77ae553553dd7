/*
 * Drives a map of countries and track markers. InitializeFromData shows a marker for every race
 * track in the scrollable data. SetCurrentTrack highlights one marker, switches the visible
 * country and snaps the camera when the country changes. Countries and markers live in inspector
 * lists that are searched linearly by UniqueId, skipping null entries. The active country and the
 * current country id are the shared state, and Hide and OnDestroy drop the active country
 * reference.
 */
using System.Collections.Generic;
using Cinemachine;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Tools;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Modules
{
    using Camera = UnityEngine.Camera;
    public sealed class MapPreview : MonoBehaviour
    {
        public UniqueId CurrentCountryUniqueId => _currentCountryUniqueId;
        public UnityEngine.Camera Camera => _camera;
        public MapPreviewElement MapPreviewElementPrefab => _mapPreviewElementPrefab;
        public MapCountry ActiveMapCountry => _activeMapCountry;

        /// <summary>
        /// Searched in order by FindMapCountry. The first entry with a matching CountryUniqueId
        /// wins, so later duplicates are never used.
        /// </summary>
        [SerializeField] private List<MapCountry> _mapCountriesList = new();
        /// <summary>
        /// Matched by track id in GetMapPreviewElement. With duplicate track ids, only the first
        /// marker is ever enabled or selected.
        /// </summary>
        [SerializeField] private List<MapPreviewElement> _mapPreviewElementsList = new();
        [SerializeField] private MapPreviewElement _mapPreviewElementPrefab = null;

        [SerializeField] private UnityEngine.Camera _camera = null;

        /// <summary>
        /// Starts as Invalid, so the first SetCurrentTrack that finds a valid country sees a change
        /// and teleports the camera.
        /// </summary>
        private UniqueId _currentCountryUniqueId = UniqueId.Invalid;
        private MapCountry _activeMapCountry = null;

        private void OnDestroy()
        {
            _activeMapCountry = null;
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
            // Only the reference is dropped; the country object keeps its active state. The next
            // ActivateCountry therefore no longer returns early for that country.
            _activeMapCountry = null;
        }

        public void InitializeFromData(in ScrollableItemsData.ScrollableItemsData data)
        {
            // Every marker starts hidden, so tracks that are absent from the data stay off.
            DisableAllElements();

            IReadOnlyList<ScrollableItemsDataPage> pagesList = data.DataPagesList;

            int pageCount = pagesList.Count;
            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                IReadOnlyList<IDataElement> elementsList = pagesList[pageIndex].ElementsList;
                int elementCount = elementsList.Count;
                for (int elementIndex = 0; elementIndex < elementCount; elementIndex++)
                {
                    // Pages can hold other element types; only race entries carry a track id.
                    if (elementsList[elementIndex] is not RaceSelectionDataElement raceSelectionDataElement)
                    {
                        continue;
                    }

                    UniqueId trackUniqueId = raceSelectionDataElement.Race.TrackUID;

                    if (!GetMapPreviewElement(in trackUniqueId, out MapPreviewElement mapPreviewElement))
                    {
                        continue;
                    }

                    // Reset to non-main before showing; SetCurrentTrack later sets the main-race
                    // flag for the selected track.
                    mapPreviewElement.SetMainRace(false);
                    mapPreviewElement.Enable(true);
                }
            }
        }

        public void SetCurrentTrack(in UniqueId trackUniqueId, in bool isMainRace)
        {
            // Deselecting first leaves at most one marker selected afterwards; on the
            // missing-marker path, none are selected.
            UnselectAllElements();

            if (!GetMapPreviewElement(in trackUniqueId, out MapPreviewElement mapPreviewElement))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Missing MapPreviewElement for Track " + trackUniqueId + " don't forget to add it in MapPreview prefab.");
                return;
            }

            // The marker's TrackUniqueId is passed on rather than the argument; the two are equal
            // because the marker was found by that id.
            UniqueId countryUniqueId = mapPreviewElement.TrackUniqueId;
            UniqueId previousCountryUniqueId = _currentCountryUniqueId;

            // If the lookup fails, the country is left as it was, but the marker is still selected
            // below.
            if (!GCU3TrackHelper.TryGetTrackCountryUniqueId(countryUniqueId, out UniqueId trackCountryUniqueId))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No country for Track " + trackUniqueId);
            }
            else
            {
                ActivateCountry(in trackCountryUniqueId);
            }

            mapPreviewElement.Select(true);
            mapPreviewElement.SetMainRace(isMainRace);

            // The id from before ActivateCountry is compared, so a country change always
            // teleports the camera.
            if (previousCountryUniqueId != trackCountryUniqueId)
            {
                _currentCountryUniqueId = trackCountryUniqueId;
                mapPreviewElement.TeleportCamera(_camera);
            }
        }

        /// <summary>
        /// If the found country is already active, including when both are null, nothing changes,
        /// not even _currentCountryUniqueId. An unknown id hides the active country and leaves none
        /// active.
        /// </summary>
        public void ActivateCountry(in UniqueId countryUniqueId)
        {
            MapCountry mapCountry = FindMapCountry(countryUniqueId);

            if (mapCountry == _activeMapCountry)
            {
                return;
            }

            _currentCountryUniqueId = countryUniqueId;

            if (_activeMapCountry != null)
            {
                _activeMapCountry.gameObject.SetActive(false);
            }

            _activeMapCountry = mapCountry;

            if (_activeMapCountry != null)
            {
                _activeMapCountry.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Linear search; returns null for an unknown id or an empty list.
        /// </summary>
        public MapCountry FindMapCountry(UniqueId countryUniqueId)
        {
            int mapCountryCount = _mapCountriesList.Count;
            for (int mapCountryIndex = 0; mapCountryIndex < mapCountryCount; mapCountryIndex++)
            {
                MapCountry mapCountry = _mapCountriesList[mapCountryIndex];

                if (mapCountry == null)
                {
                    continue;
                }

                if (mapCountry.CountryUniqueId == countryUniqueId)
                {
                    return mapCountry;
                }
            }

            return null;
        }

        /// <summary>
        /// Hides every non-null marker.
        /// </summary>
        private void DisableAllElements()
        {
            int mapPreviewElementCount = _mapPreviewElementsList.Count;
            for (int mapPreviewElementIndex = 0; mapPreviewElementIndex < mapPreviewElementCount; mapPreviewElementIndex++)
            {
                MapPreviewElement mapPreviewElement = _mapPreviewElementsList[mapPreviewElementIndex];

                if (mapPreviewElement == null)
                {
                    continue;
                }

                mapPreviewElement.Enable(false);
            }
        }

        /// <summary>
        /// Clears the selected state on all markers without hiding them.
        /// </summary>
        private void UnselectAllElements()
        {
            int mapPreviewElementCount = _mapPreviewElementsList.Count;
            for (int mapPreviewElementIndex = 0; mapPreviewElementIndex < mapPreviewElementCount; mapPreviewElementIndex++)
            {
                MapPreviewElement mapPreviewElement = _mapPreviewElementsList[mapPreviewElementIndex];

                if (mapPreviewElement == null)
                {
                    continue;
                }

                mapPreviewElement.Select(false);
            }
        }

        /// <summary>
        /// Returns true with the first non-null marker whose TrackUniqueId equals the id; otherwise
        /// returns false with null.
        /// </summary>
        private bool GetMapPreviewElement(in UniqueId trackUniqueId, out MapPreviewElement mapPreviewElement)
        {
            int mapPreviewElementCount = _mapPreviewElementsList.Count;
            for (int mapPreviewElementIndex = 0; mapPreviewElementIndex < mapPreviewElementCount; mapPreviewElementIndex++)
            {
                MapPreviewElement potentialMapPreviewElement = _mapPreviewElementsList[mapPreviewElementIndex];
                if (potentialMapPreviewElement != null && potentialMapPreviewElement.TrackUniqueId == trackUniqueId)
                {
                    mapPreviewElement = potentialMapPreviewElement;
                    return true;
                }
            }

            mapPreviewElement = null;
            return false;
        }
    }
}
