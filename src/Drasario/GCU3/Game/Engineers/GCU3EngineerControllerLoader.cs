/*
 * Loads the animator controller linked to one engineer point of interest through Addressables and
 * applies it to the engineer. It wraps the loaded controller in an AnimatorOverrideController
 * whose "Blend_In" clip is replaced by the clip currently playing. It also sets "BlendTime" to the
 * current playback time, so the new controller can continue from where the old one was. The
 * constructor resolves the asset reference from the spots database. LoadAndApplyAnimatorController
 * loads and applies the controller. Delete cancels any pending load, destroys the override
 * controller, releases the asset handle and restores the default controller. Each new load cancels
 * the previous one, so an older load that finishes late releases its own handle instead of
 * overwriting the newer result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.GCU3.Animations;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.GCU3.Game.Engineers
{
    [Serializable]
    public class GCU3EngineerControllerLoader : IDeletable
    {
        /// <summary>
        /// The static initializer can use BLENDMOTION_NAME even though it is declared below,
        /// because a const is a compile-time value.
        /// </summary>
        public static readonly int BLENDMOTION_HASH = Animator.StringToHash(BLENDMOTION_NAME);

        public const string BLENDMOTION_NAME = "Blend_In";
        public static readonly int BLENDTIME_PARAM_HASH = Animator.StringToHash(BLENDTIME_PARAM_NAME);
        public const string BLENDTIME_PARAM_NAME = "BlendTime";

        private IEngineerPOI _engineerPOI;
        private EngineerSpotsDatabase _engineerSpotsDatabase;
        private GCU3EngineerAnimationHandler _animationHandler;

        private AssetReference _animatorControllerRef;
        private AsyncOperationHandle<RuntimeAnimatorController> _animatorControllerOperationHandle;
        private RuntimeAnimatorController _animationControllerInstance;
        public RuntimeAnimatorController AnimationControllerInstance => _animationControllerInstance;
        public IEngineerPOI EngineerPOI => _engineerPOI;
        
        private CancellationTokenSource _cancellationTokenSource;

        public GCU3EngineerControllerLoader(IEngineerPOI engineerPOI, EngineerSpotsDatabase engineerSpotsDatabase, GCU3EngineerAnimationHandler animationHandler)
        {
            _engineerPOI = engineerPOI;
            _engineerSpotsDatabase = engineerSpotsDatabase;
            _animationHandler = animationHandler;

            // If the database yields no reference, every later load returns null at once.
            _animatorControllerRef = engineerSpotsDatabase.RetrieveAnimatorControllerReference(engineerPOI.Identifier);
        }

        public void Delete()
        {
            // Cancelling makes an in-flight load throw OperationCanceledException after its await,
            // so it releases its handle instead of storing it.
            _cancellationTokenSource?.Cancel();

            ReleaseLoadedAssets();
            RevertOverrideController();

            _animationHandler = null;
            _engineerPOI = null;
            _engineerSpotsDatabase = null;
            _animatorControllerRef = null;
        }

        public async Task<RuntimeAnimatorController> LoadAndApplyAnimatorController()
        {
            try
            {
                if (_animatorControllerRef == null)
                {
                    return null;
                }

                var animatorControllerOperationHandle = Addressables.LoadAssetAsync<RuntimeAnimatorController>(_animatorControllerRef);
                
                // An invalid handle means nothing was started, so there is nothing to release
                // before returning.
                if (!animatorControllerOperationHandle.IsValid())
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>(
                        $"Asset Reference seems broken in the {nameof(EngineerSpotsDatabase)} for POI {_engineerPOI}", 
                        _engineerSpotsDatabase);
                    return null;
                }

                // Cancels the token handed to any previous load that has not finished yet.
                var cancellationToken = RegenerateCancellationToken();
                try
                {
                    var animatorControllerInstance = await InstantiateAnimatorControllerAsync(animatorControllerOperationHandle, cancellationToken);

                    // The new override is already applied at this point. Only the previously
                    // stored instance and handle are destroyed and released before the new ones
                    // replace them.
                    ReleaseLoadedAssets();

                    _animatorControllerOperationHandle = animatorControllerOperationHandle;
                    _animationControllerInstance = animatorControllerInstance;
                    return _animationControllerInstance;
                }
                catch (OperationCanceledException _)
                {
                    // On cancellation the handle is never stored in the field, so it has to be
                    // released here.
                    animatorControllerOperationHandle.Release();
                    return null;
                }
            }
            catch (Exception e)
            {
                // Any other failure is logged and turned into a null result, including indexing an
                // empty clip list when layer 0 has no clip.
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>(
                    $"Exception in ApplyAnimatorController: {e}", 
                    _animationHandler.Animator);
                return null;
            }
        }



        void RevertOverrideController()
        {
            _animationHandler?.OverrideAnimatorController(null);
        }

        void ReleaseLoadedAssets()
        {
            if (_animationControllerInstance != null)
            {
                // The override controller was created with new, so this destroys that instance.
                // The loaded asset itself is released through its handle.
                UnityEngine.Object.Destroy(_animationControllerInstance);
                _animationControllerInstance = null;
            }

            // A default handle is invalid, so the first load skips this release.
            if (_animatorControllerOperationHandle.IsValid())
            {
                _animatorControllerOperationHandle.Release();
            }
        }

        CancellationToken RegenerateCancellationToken()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
            return _cancellationTokenSource.Token;
        }

        async Task<RuntimeAnimatorController> InstantiateAnimatorControllerAsync(
            AsyncOperationHandle<RuntimeAnimatorController> animatorControllerOperationHandle,
            CancellationToken cancellationToken)
        {
            // The cancellation check follows the await, because the load cannot be interrupted
            // while it runs.
            var asyncAnimatorController = await animatorControllerOperationHandle.Task;

            if (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
            
            var animator = _animationHandler.Animator;
            // The state and clip of layer 0 are read before the override is applied. Rebinding to
            // the new controller would reset them.
            var currentState = animator.GetCurrentAnimatorStateInfo(0);
            var currentClip = animator.GetCurrentAnimatorClipInfo(0)[0].clip;

            var overrideAnimatorController = new AnimatorOverrideController(asyncAnimatorController);
            // The blend-in slot of the loaded controller now plays the clip the engineer was
            // already showing.
            overrideAnimatorController[BLENDMOTION_NAME] = currentClip;

            _animationHandler.OverrideAnimatorController(overrideAnimatorController);

            // Let another behaviour synchronize its internal animator, if necessary
            if (_engineerPOI is IEngineerAnimatedPOI animatedPOI)
            {
                // This runs after the override, so a synchronized animator subscribes to the
                // receiver while the new controller is active.
                animatedPOI.TrySynchronizeAnimations(_animationHandler);
            }
            
            // Gives the elapsed time in seconds, counting loops. For example, a normalizedTime of
            // 2.5 on a 4 s state gives 10 s.
            animator.SetFloat(BLENDTIME_PARAM_HASH, currentState.normalizedTime * currentState.length);

            return overrideAnimatorController;
        }
    }
}
