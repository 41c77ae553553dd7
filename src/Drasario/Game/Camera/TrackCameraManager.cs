/*
 * Drives a camera on this GameObject between two Cinemachine setups: a spectate rig whose
 * ClearShot looks at a given target, and a cutscene rig whose PlayableDirector plays one of the
 * serialized timelines. Start caches the camera, director and ClearShot and turns everything off,
 * so the public methods need Start to have run first. Each mode begins with DisableTrackCameras,
 * so only one rig is active at a time.
 */
using Cinemachine;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace Drasario.Game.Camera
{
    public class TrackCameraManager : MonoBehaviour
    {
        [SerializeField]
        private GameObject _cutsceneCamerasRoot;

        [SerializeField]
        private GameObject _spectateCamerasRoot;

        [SerializeField]
        private TimelineAsset[] _cutscenes;

        private UnityEngine.Camera _trackCamera;
        private PlayableDirector _director;
        private CinemachineClearShot _spectateClearShot;

        public void Start()
        {
            _trackCamera = gameObject.GetComponent<UnityEngine.Camera>();
            _director = _cutsceneCamerasRoot.GetComponent<PlayableDirector>();
            _spectateClearShot = _spectateCamerasRoot.GetComponent<CinemachineClearShot>();

            DisableTrackCameras();
        }

        public void Spectate(Transform target)
        {
            DisableTrackCameras();
            _trackCamera.enabled = true;

            _spectateCamerasRoot.SetActive(true);
            _spectateClearShot.LookAt = target;
        }

        public void PlayCutscene(int cutsceneIndex = 0)
        {
            DisableTrackCameras();
            _trackCamera.enabled = true;

            _cutsceneCamerasRoot.SetActive(true);
            // Index into the serialized array; an index outside it throws
            // IndexOutOfRangeException.
            _director.playableAsset = _cutscenes[cutsceneIndex];
            // Restarts from the beginning even when the same timeline was already playing.
            _director.time = 0;
            _director.Play();
        }
        public void StopCutscene()
        {
            _director.playableAsset = null;
            _director.time = 0;
            // Unlike the mode methods, this re-enables nothing, so the track camera stays off
            // afterward.
            _director.Stop();

            DisableTrackCameras();
        }

        public void DisableTrackCameras()
        {
            _trackCamera.enabled = false;

            _director.playableAsset = null;

            _spectateCamerasRoot.SetActive(false);
            _cutsceneCamerasRoot.SetActive(false);
        }
    }
}
