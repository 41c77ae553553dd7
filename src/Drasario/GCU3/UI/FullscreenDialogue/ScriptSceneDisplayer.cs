using Drasario.Core;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.FullscreenDialogue
{
    /// <summary>
    /// Component capable of displaying scripted scenes
    /// </summary>
    public sealed class ScriptSceneDisplayer : UIBehaviour
    {
        /// <summary>
        /// Transform under which the stage asset will be parented
        /// </summary>
        [Tooltip("Transform under which the stage asset will be parented")]
        [SerializeField]
        private RectTransform _stageParentTransform;

        // Id of currently displayed stage
        private UniqueId _displayedStage = UniqueId.Invalid;
        // Instantiated stage asset, null if stage is invalid
        private GameObject _stageGameObject;

        /// <summary>
        /// The displayed id is reset along with destroying the instance, so the state never refers
        /// to a stage that is gone.
        /// </summary>
        protected override void OnDestroy()
        {
            _displayedStage = UniqueId.Invalid;
            UpdateStage(null);

            base.OnDestroy();
        }

        /// <summary>
        /// Displays given script scene
        /// </summary>
        /// <param name="scene">scene to be displayed</param>
        /// <param name="assetsLoader">loader of assets needed to display</param>
        public async Task Display(FullScreenDialogueScriptScene scene, FullScreenDialogueAssetsLoader assetsLoader)
        {
            // A null scene falls back to the invalid stage, which clears the display.
            var stage = scene?.Stage ?? UniqueId.Invalid;

            // No reload or re-instantiation when the stage is unchanged.
            if (_displayedStage == stage)
            {
                return;
            }

            // Set before the await, so a second call for the same stage made while loading returns
            // early.
            _displayedStage = stage;

            var stageAsset = await assetsLoader.RetrieveStageAsset(stage);

            // A newer call may have changed the displayed stage while this one was loading.
            if (_displayedStage != stage)
            {
                return;
            }

            UpdateStage(stageAsset);
        }

        /// <summary>
        /// Wait end of a stage after a scene change
        /// </summary>
        /// <param name="cancellationToken"><see cref="CancellationToken"/> </param>
        public Task<StageContinuation> PlayAfterTransition(CancellationToken cancellationToken)
        {
            // Throws if no stage is instantiated; returns null when the stage has no IStageWaiter.
            return _stageGameObject.GetComponent<IStageWaiter>()?.WaitStageEnd(cancellationToken);
        }

        // Instantiate provided stage under hierarchy to be displayed
        // If given stage is null, old game object is destroyed but a new is not created
        private void UpdateStage(GameObject stage)
        {
            if (_stageGameObject != null)
            {
                Destroy(_stageGameObject);
                _stageGameObject = null;
            }

            if (stage != null)
            {
                _stageGameObject = Instantiate(stage);
                // Parented with worldPositionStays false so the instance keeps its prefab local
                // layout; falls back to this object's transform.
                _stageGameObject.transform.SetParent(_stageParentTransform ?? transform, false);
            }
        }
    }
}
