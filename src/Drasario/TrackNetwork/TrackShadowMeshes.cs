/*
 * Before each track deform, recreates a "ShadowMeshes" object as an inactive sibling of the track,
 * tagged not to be saved. This happens only outside editor mode. Destroy removes it and clears the
 * reference.
 */
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class TrackShadowMeshes : TrackPartComponent
    {
        private GameObject _gameObject;

        public GameObject GameObject
        {
            get { return _gameObject; }
        }

        private void Create()
        {
            if (_gameObject != null)
            {
                GameObject.DestroyImmediate(_gameObject);
            }

            // In editor mode the old object is still destroyed but no replacement is made.
            if(!TrackTools.EditorMode)
            {
                _gameObject = new GameObject("ShadowMeshes");
                _gameObject.tag = Common.DontSave.TagName;
                // Parenting to the track's parent places the object beside the track rather than
                // under it.
                _gameObject.transform.parent = Track.Transform.parent;
                _gameObject.SetActive(false);
            }
        }

        public void Destroy()
        {
            if (_gameObject != null)
            {
                GameObject.DestroyImmediate(_gameObject);
                _gameObject = null;
            }
        }

        protected override void OnTrackPreDeform(DeformContext context)
        {
            base.OnTrackPreDeform(context);

            Create();
        }
    }
}
