/*
 * Preloads and caches, through Addressables, the stage, speaker body and speaker props prefabs
 * used by a fullscreen dialogue script, and hands them back by id. Three dictionaries, one per
 * asset kind, hold one operation handle per id, so a preload pass and later retrieve calls for the
 * same id share a single load. LoadAllAssetsSequentially walks the script's scenes in order, and
 * the Retrieve methods return the cached or newly started load for one id. A default handle is
 * cached when an id has no prefab reference, and any later lookup for it yields null. Dispose
 * releases every valid handle and nulls the dictionaries, so loads only work before it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.GCU3.UI.FullscreenDialogue
{
    /// <summary>
    /// Asset retriever for stages, body and props for fullscreen dialogues
    /// </summary>
    public sealed class FullScreenDialogueAssetsLoader : System.IDisposable
    {
        FullScreenDialogueScript _fullScreenDialogueScript;
        DialogStagesCatalog _dialogStagesCatalog;
        CharacterCatalog _charactersCatalog;

        /// <summary>
        /// Keyed by the stage description's UniqueId; a default (invalid) handle marks a stage with
        /// no prefab reference.
        /// </summary>
        Dictionary<UniqueId, AsyncOperationHandle<GameObject>> _stagesOperationHandles = new Dictionary<UniqueId, AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Keyed by speaker id; at most one entry per speaker, however many sentences that speaker
        /// has.
        /// </summary>
        Dictionary<UniqueId, AsyncOperationHandle<GameObject>> _speakerBodiesOperationHandles = new Dictionary<UniqueId, AsyncOperationHandle<GameObject>>();
        Dictionary<UniqueId, AsyncOperationHandle<GameObject>> _speakerPropsOperationHandles = new Dictionary<UniqueId, AsyncOperationHandle<GameObject>>();

        public FullScreenDialogueAssetsLoader(FullScreenDialogueScript script)
        {
            _fullScreenDialogueScript = script;
            _dialogStagesCatalog = DatabaseManager.Instance.GetCatalog<DialogStagesCatalog>();
            _charactersCatalog = DatabaseManager.Instance.GetCatalog<CharacterCatalog>();
        }

        public void Dispose()
        {
            // Each call releases only valid handles, skipping the cached default entries, then
            // sets the field itself to null through the ref.
            ReleaseAndClearHandles(ref _stagesOperationHandles);
            ReleaseAndClearHandles(ref _speakerBodiesOperationHandles);
            ReleaseAndClearHandles(ref _speakerPropsOperationHandles);

            _fullScreenDialogueScript = null;
            _dialogStagesCatalog = null;
            _charactersCatalog = null;
        }

        /// <summary>
        /// Scenes are awaited one after another, so a scene's loads start only once the previous
        /// scene's loads have all finished.
        /// </summary>
        public async Task LoadAllAssetsSequentially()
        {
            var scenes = _fullScreenDialogueScript.Scenes;
            if (scenes == null || scenes.Count == 0)
            {
                return;
            }

            for (int sceneIndex = 0; sceneIndex < scenes.Count; ++sceneIndex)
            {
                await LoadSceneAssets(scenes[sceneIndex]);
            }
        }

        /// <summary>
        /// Looks up the stage description, then reuses any handle LoadStageAsset already cached for
        /// it; null means no description, no prefab reference or a cached empty entry.
        /// </summary>
        public async Task<GameObject> RetrieveStageAsset(UniqueId stageUniqueId)
        {
            var loadTask = LoadStageAsset(_dialogStagesCatalog.Data.GetDescription(stageUniqueId));
            if (loadTask == null)
            {
                return null;
            }

            return await loadTask;
        }

        public async Task<GameObject> RetrieveSpeakerBodyAsset(UniqueId speakerUniqueId)
        {
            var loadTask = LoadSpeakerBodyAsset(speakerUniqueId);
            if (loadTask == null)
            {
                return null;
            }

            return await loadTask;
        }

        public async Task<GameObject> RetrieveSpeakerPropsAsset(UniqueId speakerUniqueId)
        {
            var loadTask = LoadSpeakerPropsAsset(speakerUniqueId);
            if (loadTask == null)
            {
                return null;
            }

            return await loadTask;
        }

        /// <summary>
        /// The stage load is started first and awaited last, so it runs while the speaker assets of
        /// every sentence load.
        /// </summary>
        async Task LoadSceneAssets(FullScreenDialogueScriptScene scriptScene)
        {
            var stageLoadTask = LoadStageAsset(_dialogStagesCatalog.Data.GetDescription(scriptScene.Stage));

            var sentences = scriptScene.Sentences;
            if (sentences?.Count > 0)
            {
                for (int sentenceIndex = 0; sentenceIndex < sentences.Count; ++sentenceIndex)
                {
                    var sentenceData = sentences[sentenceIndex];
                    // Body and props loads for one speaker are started together before either is
                    // awaited; a speaker met again in a later sentence gets its cached task back.
                    var bodyTask = LoadSpeakerBodyAsset(sentenceData.Speaker);
                    var propsTask = LoadSpeakerPropsAsset(sentenceData.Speaker);

                    if (bodyTask != null)
                    {
                        await bodyTask;
                    }
                    if (propsTask != null)
                    {
                        await propsTask;
                    }
                }
            }

            if (stageLoadTask != null)
            {
                await stageLoadTask;
            }
        }

        /// <summary>
        /// Returns the Addressables load task for the stage, starting it only on the first request
        /// for that UniqueId.
        /// </summary>
        Task<GameObject> LoadStageAsset(DialogStageDescription dialogStageDescription)
        {
            if (dialogStageDescription == null)
            {
                return null;
            }

            var uniqueId = dialogStageDescription.UniqueId;
            // An invalid cached handle is the default stored when the stage had no prefab
            // reference, so null is returned without trying again.
            if (_stagesOperationHandles.TryGetValue(uniqueId, out var operationHandle))
            {
                if (!operationHandle.IsValid())
                {
                    return null;
                }

                return operationHandle.Task;
            }

            if (dialogStageDescription.PrefabReference.IsDefault())
            {
                _stagesOperationHandles.Add(uniqueId, default);
                return null;
            }

            var newOperationHandle = Addressables.LoadAssetAsync<GameObject>(dialogStageDescription.PrefabReference.RuntimeKey);
            _stagesOperationHandles.Add(uniqueId, newOperationHandle);

            return newOperationHandle.Task;
        }

        Task<GameObject> LoadSpeakerBodyAsset(UniqueId speakerUniqueId)
        {
            if (_speakerBodiesOperationHandles.TryGetValue(speakerUniqueId, out var operationHandle))
            {
                if (!operationHandle.IsValid())
                {
                    return null;
                }

                return operationHandle.Task;
            }

            // A missing character or narrative description is not cached, so later calls look it
            // up in the catalog again.
            var narrativeDesc = _charactersCatalog.Data.GetDescription(speakerUniqueId)?.CharacterNarrativeDescription;
            if (narrativeDesc == null)
            {
                return null;
            }

            // Caching a default handle here makes every later call for this speaker return null
            // straight from the dictionary lookup.
            if (narrativeDesc.DialogueBodyPrefab.IsDefault())
            {
                _speakerBodiesOperationHandles.Add(speakerUniqueId, default);
                return null;
            }

            var newOperationHandle = Addressables.LoadAssetAsync<GameObject>(narrativeDesc.DialogueBodyPrefab.RuntimeKey);
            _speakerBodiesOperationHandles.Add(speakerUniqueId, newOperationHandle);

            return newOperationHandle.Task;
        }

        Task<GameObject> LoadSpeakerPropsAsset(UniqueId speakerUniqueId)
        {
            if (_speakerPropsOperationHandles.TryGetValue(speakerUniqueId, out var operationHandle))
            {
                if (!operationHandle.IsValid())
                {
                    return null;
                }

                return operationHandle.Task;
            }

            // Same flow as LoadSpeakerBodyAsset, but reads DialoguePropsPrefab and caches in the
            // props dictionary.
            var narrativeDesc = _charactersCatalog.Data.GetDescription(speakerUniqueId)?.CharacterNarrativeDescription;
            if (narrativeDesc == null)
            {
                return null;
            }

            if (narrativeDesc.DialoguePropsPrefab.IsDefault())
            {
                _speakerPropsOperationHandles.Add(speakerUniqueId, default);
                return null;
            }

            var newOperationHandle = Addressables.LoadAssetAsync<GameObject>(narrativeDesc.DialoguePropsPrefab.RuntimeKey);
            _speakerPropsOperationHandles.Add(speakerUniqueId, newOperationHandle);

            return newOperationHandle.Task;
        }

        /// <summary>
        /// The ref parameter lets the final null assignment clear the caller's field, not only a
        /// local copy.
        /// </summary>
        void ReleaseAndClearHandles(ref Dictionary<UniqueId, AsyncOperationHandle<GameObject>> operationHandles)
        {
            if(operationHandles == null)
            {
                return;
            }

            foreach (var operationHandle in operationHandles)
            {
                if (operationHandle.Value.IsValid())
                {
                    Addressables.Release(operationHandle.Value);
                }
            }

            operationHandles.Clear();
            operationHandles = null;
        }
    }
}
