/*
 * Marker object that picks a start, checkpoint or end model from a model set by road width. It
 * loads the model through an AddressableLoader and, once loaded, instantiates it under its own
 * transform. The instance is shifted sideways so it is centered on the road. OnDestroy disposes
 * the loader and detaches the callback.
 */
using Drasario.Core.AddressablesHelpers;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.Racing.Markers
{
    public class RaceMarkerObject : IRaceMarkerObject
    {
        private const float ERROR_MARGIN = 1.5f;
        
        private AddressableLoader<GameObject> _addressableLoader = null;
        private IRaceMarker _raceMarker = null;

        public override void Init(IRaceMarker raceMarker, RaceMarkerModelSet raceMarkerModelSet)
        {
            // The width passed to the model set is the road width plus 1.5, e.g. a road of 10 asks
            // for 11.5.
            float roadWidth = raceMarker.GetRoadWidth() + ERROR_MARGIN;
            MarkerAsset markerAsset = null;
            switch (MarkerType)
            {
                case MarkerModelType.Start:
                    {
                        markerAsset = raceMarkerModelSet.GetStartMarkerAsset(roadWidth);
                        break;
                    }
                case MarkerModelType.Checkpoint:
                    {
                        markerAsset = raceMarkerModelSet.GetCheckpointMarkerAsset(roadWidth);
                        break;
                    }
                case MarkerModelType.End:
                    {
                        markerAsset = raceMarkerModelSet.GetEndMarkerAsset(roadWidth);
                        break;
                    }
                default:
                    {
                        markerAsset = null;
                        break;
                    }
            }

            // An unknown marker type, or a set with no asset for this width, returns early with
            // nothing stored and no load started, so OnAssetLoaded never runs.
            if (markerAsset == null || markerAsset.Asset == null)
            {
                return;
            }

            _raceMarker = raceMarker;
            _addressableLoader = new AddressableLoader<GameObject>(markerAsset.Asset.AssetGUID);
            _addressableLoader.AssetLoaded += OnAssetLoaded;
            _addressableLoader.TryLoadAsset();
        }

        private void OnAssetLoaded(GameObject assetGameObject)
        {
            // Detached first so this handler does not run again for the same loader.
            _addressableLoader.AssetLoaded -= OnAssetLoaded;
            GameObject gameObject = Instantiate(assetGameObject, this.gameObject.transform);

            if (_raceMarker != null)
            {
                _raceMarker.GetRoadSideWidths(out float roadWidthLeft, out float roadWidthRight);
                // Half the left-right difference recenters the model, e.g. left 6 and right 4 give
                // a shift of 1, which moves it 1 unit along the parent's negative x.
                float versLeftShift = 0.5f * (roadWidthLeft - roadWidthRight);
                gameObject.transform.localPosition += (Vector3.right * -versLeftShift);
            }
        }


        private void OnDestroy()
        {
            if (_addressableLoader != null)
            {
                _addressableLoader.Dispose();
                _addressableLoader.AssetLoaded -= OnAssetLoaded;
                _addressableLoader = null;
            }
        }
    }
}
