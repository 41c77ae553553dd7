/*
 * Manages vehicle snapshot images. It loads them from save files or from Addressables assets,
 * saves them, and keeps a persisted index of snapshot filenames capped at a maximum count. Each
 * load request becomes a LoadingRequest that a coroutine, run on the manager, sends down one of
 * two paths. The default-asset path shares one Addressables handle per save data through
 * OperationHandleTexture2D. The file path decodes saved bytes into a sprite and can ask the
 * manager's snapshot taker to create a missing snapshot. A successful file load moves its filename
 * to the end of the index, and eviction deletes files from the front. Delete releases the handles
 * and drops every reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Savegame;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.CoreUI;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.Vehicle.VehicleSnapshot.Helpers
{
    public class VehicleSnapshotDatabase : IDeletable
    {
        /// <summary>
        /// Upper bound on index entries; eviction keeps the index at or below this count.
        /// </summary>
        private int _maxSnapshotSaveCount;
        private VehicleSnapshotManager _manager;
        /// <summary>
        /// Filenames with the least recently used at the front: eviction takes from the front, and
        /// refreshed or new entries go to the end. It stays null until UpdateSnapshotsIndex runs,
        /// and AddToSnapshotIndex, RemoveFromSnapshotIndex and the existence check read it
        /// directly, so that call must come first.
        /// </summary>
        private List<string> _snapshotIndex;
        private bool _useDefaultSnapshots;

        /// <summary>
        /// Holds one shared texture handle per save data. Only the default-snapshot path fills it,
        /// and ReleaseHandleIfNeeded, ReleasePendingHandles or Delete empty it.
        /// </summary>
        private Dictionary<VehicleSaveData, OperationHandleTexture2D> _handlesBySaveData;

        private Action<UniqueId, Sprite> _snapshotUpdatedEvent;

        /// <summary>
        /// Removing before adding makes subscription idempotent: a handler added twice is still
        /// invoked once per event, and a single remove detaches it.
        /// </summary>
        public event Action<UniqueId, Sprite> SnapshotUpdated
        {
            add
            {
                _snapshotUpdatedEvent -= value;
                _snapshotUpdatedEvent += value;
            }
            remove
            {
                _snapshotUpdatedEvent -= value;
            }
        }

        public VehicleSnapshotDatabase(VehicleSnapshotManager manager, int maxSnapshotSaveCount, bool useDefaultSnapshots = false)
        {
            _maxSnapshotSaveCount = maxSnapshotSaveCount;
            _manager = manager;
            _useDefaultSnapshots = useDefaultSnapshots;

            _handlesBySaveData = new Dictionary<VehicleSaveData, OperationHandleTexture2D>();
        }


        /// <summary>
        /// Handles are released before the dictionary is dropped. After Delete, _manager is null,
        /// so every later load request answers its callback with a null sprite.
        /// </summary>
        public void Delete()
        {
            if (_snapshotIndex != null)
            {
                _snapshotIndex.Clear();
                _snapshotIndex = null;
            }

            if (_handlesBySaveData != null)
            {
                ReleasePendingHandles();
                _handlesBySaveData = null;
            }

            _useDefaultSnapshots = false;

            _snapshotUpdatedEvent = null;

            _manager = null;
        }

        #region Public behaviors

        /// <summary>
        /// Requests a snapshot and has the manager's snapshot taker create one when no saved file
        /// exists. The claimant id is boxed into the request and later identifies this caller in
        /// ReleaseHandleIfNeeded. StartCoroutine runs the coroutine up to its first yield at once,
        /// and the file path never yields, so a snapshot read from file is delivered before this
        /// method returns.
        /// </summary>
        public void LoadOrRefreshSnapshot(VehicleSaveData vehicleSaveData,
                           Action<VehicleSaveData,Sprite> callback,
                           VehicleSnapshotSettings settings = null,
                           VehicleActorBuildParameters buildParameters = null,
                           bool useDefaultSnapshot = false,
                           int claimantObjectInstanceId = 0)
        {
            if (vehicleSaveData == null || _manager == null)
            {
                IDrasarioLogger.LogError<RacingTags.SnapshotTags.RetrievingSnapshot>($"{this.GetType().Name}", "Can't retrieve snapshot because there's no Manager");
                callback?.Invoke(vehicleSaveData, null);
                return;
            }

            var loadingRequest = new LoadingRequest {SaveData = vehicleSaveData, Callback = callback, Settings = settings, TakeSnapshotIfNoneExists = true, BuildParameters = buildParameters, UseDefaultSnaphot = useDefaultSnapshot, RequestingObject = claimantObjectInstanceId};

            _manager.StartCoroutine(LoadSnapshotCoroutine(loadingRequest));
        }
        
        /// <summary>
        /// Works like LoadOrRefreshSnapshot but never takes a missing snapshot and sets no
        /// claimant. A null save data is not rejected here; the coroutine answers it with null save
        /// data and a null sprite.
        /// </summary>
        public void LoadSnapshot(VehicleSaveData vehicleSaveData,
                                 Action<VehicleSaveData, Sprite> callback,
                                 VehicleSnapshotSettings settings = null,
                                 bool useDefaultSnapshot = false)
        {
            if (_manager == null)
            {
                IDrasarioLogger.LogError<RacingTags.SnapshotTags.RetrievingSnapshot>($"{this.GetType().Name}", "Can't retrieve snapshot because there's no Manager");
                callback?.Invoke(vehicleSaveData, null);
                return;
            }

            var loadingRequest = new LoadingRequest {SaveData = vehicleSaveData, Callback = callback, Settings = settings, UseDefaultSnaphot = useDefaultSnapshot };

            _manager.StartCoroutine(LoadSnapshotCoroutine(loadingRequest));
        }

        /// <summary>
        /// Returns true after a successful write, and also returns true without writing anything
        /// when the UniqueID is Invalid. Null or empty bytes and failed writes return false. The
        /// index is not updated here.
        /// </summary>
        public bool SaveSnapshot(byte[] snapshotBytes,
                                 VehicleSaveData vehicleSaveData,
                                 string filename)
        {
            if (vehicleSaveData == null ||
                snapshotBytes == null ||
                snapshotBytes.Length == 0)
            {
                return false;
            }

            if (vehicleSaveData.UniqueID != UniqueId.Invalid)
            {
                var saveResult = VehicleSnapshotSaveAdapter.SaveCarSnapshot(snapshotBytes, filename);
                if (saveResult == SaveResult.Success)
                {
                    IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SavingSnapshot>($"Snapshot of vehicle {vehicleSaveData.UniqueID} Successfully saved.");
                    return true;
                }

                IDrasarioLogger.LogError<RacingTags.SnapshotTags.SavingSnapshot>($"{this.GetType().Name}", $"Can't save snapshot of vehicle {vehicleSaveData.UniqueID}({vehicleSaveData.ModelDescUniqueID}) of player because of save result : {saveResult}");
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the non-default filename through the manager; save data with an Invalid
        /// UniqueID have nothing to delete.
        /// </summary>
        public void DeleteVehicleSnapshotFromSaveData(VehicleSaveData vehicleSaveData)
        {
            if (vehicleSaveData == null || _manager == null)
            {
                return;
            }

            if (vehicleSaveData.UniqueID == UniqueId.Invalid)
            {
                return;
            }

            var filename = _manager.ComputeFileName(vehicleSaveData, false);
            DeleteVehicleSnapshotFromFile(filename);
        }

        /// <summary>
        /// Deletes the file, then removes the name from the index and saves the index, so the index
        /// must already be loaded.
        /// </summary>
        public void DeleteVehicleSnapshotFromFile(string filename)
        {
            if (filename == null || _manager == null)
            {
                return;
            }

            VehicleSnapshotSaveAdapter.DeleteSnapshot(filename);
            _manager.GetVehicleIdFromFile(filename);

            RemoveFromSnapshotIndex(filename);
            IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>(string.Join(" | ", _snapshotIndex));
        }

        /// <summary>
        /// Empties the in-memory index but does not call SaveSnapshotIndex.
        /// </summary>
        public void Clear()
        {
            VehicleSnapshotSaveAdapter.ClearSnapshotsFolder();
            if (_snapshotIndex != null)
            {
                _snapshotIndex.Clear();
            }
        }

        /// <summary>
        /// Loads the index only once, and later calls just log it. A stored index is preferred;
        /// otherwise the index is rebuilt from the names of existing snapshot files and saved.
        /// </summary>
        public void UpdateSnapshotsIndex()
        {
            if (_manager == null)
            {
                return;
            }

            if (_snapshotIndex == null)
            {
                byte[] dataArray = null;
                if (VehicleSnapshotSaveAdapter.LoadVehicleSnapshotIndex(ref dataArray) == LoadResult.Success)
                {
                    _snapshotIndex = DtdTools.Deserialize<List<string>>(dataArray);
                }
                else
                {
                    IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>("Load Snapshot Index from existing snapshot files.");
                    var newSnapshotIndex = new List<string>();
                    var snapshotNames = VehicleSnapshotSaveAdapter.GetExistingSnapshotNames();
                    if (snapshotNames != null)
                    {
                        newSnapshotIndex.AddRange(snapshotNames);
                    }

                    // Trims the rebuilt list to the cap from the front and deletes the dropped
                    // files. With a cap of 10 and 13 names, the first 3 are deleted and 10 remain.
                    if (newSnapshotIndex.Count > _maxSnapshotSaveCount)
                    {
                        var toRemove = newSnapshotIndex.GetRange(0, newSnapshotIndex.Count - _maxSnapshotSaveCount);
                        newSnapshotIndex.RemoveRange(0, newSnapshotIndex.Count - _maxSnapshotSaveCount);
                        foreach (var vehicleId in toRemove)
                        {
                            IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>($"Delete snapshot {vehicleId} from Index.");
                            VehicleSnapshotSaveAdapter.DeleteSnapshot(vehicleId);
                        }
                    }

                    _snapshotIndex = newSnapshotIndex;
                    var result = SaveSnapshotIndex();
                    if (result != SaveResult.Success)
                    {
                        IDrasarioLogger.LogError<RacingTags.SnapshotTags.SavingSnapshot>($"{this.GetType().Name}", "Could not save snapshot index after getting filenames from save.");
                    }
                }
            }
            IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>(string.Join(" | ", _snapshotIndex));
        }

        /// <summary>
        /// Serializes the whole in-memory list and writes it through the adapter; each caller
        /// decides how to report a failure.
        /// </summary>
        public SaveResult SaveSnapshotIndex()
        {
            IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>("Save Snapshot Index.");
            var snapshotIndexData = DtdTools.Serialize(_snapshotIndex);
            return VehicleSnapshotSaveAdapter.SaveVehicleSnapshotIndex(snapshotIndexData);
        }

        /// <summary>
        /// Makes room before appending so the list ends at or below the cap. Over the cap, count
        /// minus cap plus one entries go: with a cap of 10 and 12 entries, 3 are removed, leaving
        /// 9, and the add brings it to 10. At exactly the cap, one front entry goes. Evicted files
        /// are deleted, and the index is saved after every call.
        /// </summary>
        public void AddToSnapshotIndex(string snapshotFilename)
        {
            if (_snapshotIndex.Count > _maxSnapshotSaveCount)
            {
                var toRemove = _snapshotIndex.GetRange(0, _snapshotIndex.Count - _maxSnapshotSaveCount + 1);
                _snapshotIndex.RemoveRange(0, _snapshotIndex.Count - _maxSnapshotSaveCount + 1);
                foreach (var vehicleId in toRemove)
                {
                    IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>($"Remove snapshot id {vehicleId}from index.");
                    VehicleSnapshotSaveAdapter.DeleteSnapshot(vehicleId);
                }
            }
            else if (_snapshotIndex.Count == _maxSnapshotSaveCount)
            {
                var key = _snapshotIndex[0];
                _snapshotIndex.RemoveAt(0);
                IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>($"Remove snapshot id {key}from index.");
                VehicleSnapshotSaveAdapter.DeleteSnapshot(key);
            }

            // Skipping duplicates keeps each filename at most once, so the single Remove in
            // RemoveFromSnapshotIndex clears it.
            if (!_snapshotIndex.Contains(snapshotFilename))
            {
                IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>($"Add snapshot id {snapshotFilename}to index.");
                _snapshotIndex.Add(snapshotFilename);
            }
            else
            {
                IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>($"Snapshot id {snapshotFilename}is already added to index, don't add it again.");
            }

            var result = SaveSnapshotIndex();
            if (result != SaveResult.Success)
            {
                IDrasarioLogger.LogError<RacingTags.SnapshotTags.SavingSnapshot>($"{this.GetType().Name}", $"Could not save snapshot index adding vehicle id {snapshotFilename}");
            }

            IDrasarioLogger.LogDebug<RacingTags.SnapshotTags.SnapshotDebug>(string.Join(" | ", _snapshotIndex));
        }

        /// <summary>
        /// A name not in the list leaves the list unchanged, but the index is still saved.
        /// </summary>
        public void RemoveFromSnapshotIndex(string filename)
        {
            _snapshotIndex.Remove(filename);
            var result = SaveSnapshotIndex();
            if (result != SaveResult.Success)
            {
                IDrasarioLogger.LogError<RacingTags.SnapshotTags.SavingSnapshot>($"{this.GetType().Name}", $"Could not save snapshot index adding vehicle id {filename}");
            }
        }

        #endregion


        #region Internal behaviors

        /// <summary>
        /// Marks a file as most recently used by putting it at the end of the index. A name found
        /// before the last slot is moved there and the index is saved, and a name already last
        /// needs nothing. An absent name goes through AddToSnapshotIndex, which may evict the front
        /// entry. With entries a, b, c, refreshing a passes position 0 and target 2 to Move.
        /// </summary>
        private void RefreshSnapshotIndexForId(string filename)
        {
            // Ensures the index is loaded before it is read.
            UpdateSnapshotsIndex();
            if (_snapshotIndex.Count > 0)
            {
                var referencePosition = _snapshotIndex.LastIndexOf(filename);
                if (referencePosition >= 0 && referencePosition < (_snapshotIndex.Count - 1))
                {
                    _snapshotIndex.Move(referencePosition, _snapshotIndex.Count - 1);
                    SaveSnapshotIndex();
                }
                else if (referencePosition < 0)
                {
                    AddToSnapshotIndex(filename);
                }
            }
            else
            {
                AddToSnapshotIndex(filename);
            }
        }

        #endregion


        #region Operation handles

        /// <summary>
        /// Returns at once for save data with a valid UniqueID, so only save data with an Invalid
        /// UniqueID lose their handle here. Others keep it until ReleasePendingHandles or Delete.
        /// </summary>
        public void ReleaseHandleIfNeeded(VehicleSaveData vehicleSaveData, int claimantObjectInstanceId)
        {
            if (vehicleSaveData.UniqueID != UniqueId.Invalid)
            {
                return;
            }
            
            // Release returns true when the last claimant leaves, and it has already freed and
            // reset the handle, so the Dispose that follows only clears the claimant set. Claimant
            // ids arrive as ints and are boxed, and boxed ints compare by value, so the same
            // number matches the one stored at load time.
            if (_handlesBySaveData.ContainsKey(vehicleSaveData) && _handlesBySaveData[vehicleSaveData].Release(claimantObjectInstanceId))
            {
                _handlesBySaveData[vehicleSaveData].Dispose();
                _handlesBySaveData.Remove(vehicleSaveData);
            }
        }
        
        /// <summary>
        /// Disposes every handle, whatever claimants remain.
        /// </summary>
        public void ReleasePendingHandles()
        {
            foreach (var obj in _handlesBySaveData)
            {
                obj.Value.Dispose();
            }
            _handlesBySaveData.Clear();
        }

        
        #endregion

        
        #region 

        /// <summary>
        /// Uses the non-default filename, as DeleteVehicleSnapshotFromSaveData does.
        /// </summary>
        public bool DoesVehicleSnapshotExist(VehicleSaveData vehicleSaveData)
        {
            if (vehicleSaveData != null && _manager != null)
            {
                var filename = _manager.ComputeFileName(vehicleSaveData, false);
                return DoesVehicleSnapshotExist(filename);
            }

            return false;
        }

        /// <summary>
        /// Checks in order: first any Addressables resource locator holding a matching Texture2D,
        /// when default snapshots are enabled. Next, index membership when the adapter cannot save
        /// snapshots, and otherwise the adapter's file check. A default asset that is not found
        /// falls through to the later checks.
        /// </summary>
        public bool DoesVehicleSnapshotExist(string filename)
        {
            if (filename == null)
            {
                IDrasarioLogger.LogError<RacingTags.SnapshotTags>("The given filename is null");
                return false;
            }

            
            if (_useDefaultSnapshots)
            {
                var textureNameFormatted = string.Format(VehicleSnapshotManager.SnapshotNameFormat, filename);

                foreach (var resourceLocator in Addressables.ResourceLocators)
                {
                    if (resourceLocator.Locate(textureNameFormatted, typeof(Texture2D), out var locations))
                    {
                        return true;
                    }
                }
            }

           
            
            if (!VehicleSnapshotSaveAdapter.CanSaveSnapshots())
            {
                return _snapshotIndex.Contains(filename);
            }
            
            return VehicleSnapshotSaveAdapter.DoesSnapshotExist(filename);
        }
        #endregion

        /// <summary>
        /// Listeners receive the save data's UniqueID, not the save data itself.
        /// </summary>
        public void SendUpdatedEvent(VehicleSaveData data, Sprite sprite)
        {
            _snapshotUpdatedEvent?.Invoke(data.UniqueID, sprite);
        }


        #region Coroutines

        /// <summary>
        /// Passed by value into the coroutines, so Delete clears only the copy it is called on. A
        /// callback reference handed to the snapshot taker before Delete stays with the taker.
        /// </summary>
        private struct LoadingRequest : IDeletable
        {
            public VehicleSaveData SaveData;
            public Action<VehicleSaveData, Sprite> Callback;
            public VehicleSnapshotSettings Settings;
            public bool TakeSnapshotIfNoneExists;
            public VehicleActorBuildParameters BuildParameters;
            public bool UseDefaultSnaphot ;
            /// <summary>
            /// Boxed claimant id. Requests made through LoadSnapshot leave it null, and the
            /// claimant set accepts null as a member like any other.
            /// </summary>
            public object RequestingObject;

            public void AnswerRequest(VehicleSaveData vehicleSaveData, Sprite sprite)
            {
                Callback?.Invoke(vehicleSaveData, sprite);
            }

            public void Delete()
            {
                SaveData = null;
                Callback = null;
                Settings = null;
                BuildParameters = null;
            }
        }

        /// <summary>
        /// Dispatches a request. The default path is a nested coroutine that Unity waits on, while
        /// the file path runs synchronously within this step.
        /// </summary>
        private IEnumerator LoadSnapshotCoroutine(LoadingRequest request)
        {
            if (request.SaveData == null || _manager == null)
            {
                request.AnswerRequest(null, null);
                request.Delete();
                yield break;
            }

            if (request.UseDefaultSnaphot)
            {
                yield return LoadDefaultSnapshotCoroutine(request);
            }
            else
            {
                LoadSnapshot(request);
 
            }
        }

        /// <summary>
        /// Reuses the handle stored for this save data when its texture is ready, registering the
        /// caller as another claimant. Otherwise it finds the asset by label, loads it, answers the
        /// request and raises SnapshotUpdated. It then stores the new handle if none is stored yet,
        /// which makes this requester its first claimant.
        /// </summary>
        private IEnumerator LoadDefaultSnapshotCoroutine(LoadingRequest request)
        {
            var vehicleSaveData = request.SaveData;
            var filename = _manager.ComputeFileName(vehicleSaveData, true);

            // The claimant is registered even when no texture is ready yet; in that case loading
            // continues below.
            if (_handlesBySaveData.ContainsKey(vehicleSaveData))
            {
                _handlesBySaveData[vehicleSaveData].AddInstance(request.RequestingObject);

                if (_handlesBySaveData[vehicleSaveData].GetTexture(out var tex))
                {
                    var sprite = Texture2dHelpers.Texture2dToSprite(tex);

                    request.AnswerRequest(vehicleSaveData, sprite);
                    request.Delete();
                    yield break;
                }
            }


            var textureNameFormatted = string.Format(VehicleSnapshotManager.SnapshotNameFormat, filename);
            // The label is the formatted name up to its first dot, so a name such as abc.png
            // becomes abc.
            var label = textureNameFormatted.Split('.')[0];

            //locate resource
            AsyncOperationHandle<IList<UnityEngine.ResourceManagement.ResourceLocations.IResourceLocation>> locationsHandle = Addressables.LoadResourceLocationsAsync(label);
            yield return locationsHandle;
            // Only the number of locations matters, so the locations handle is released before the
            // asset load starts.
            if (locationsHandle.Result.Count > 0)
            {
                //unload location
                Addressables.Release(locationsHandle);
                
                //load resource
                var textureLoadingHandle = Addressables.LoadAssetAsync<Texture2D>(label);
                yield return textureLoadingHandle;
                if (textureLoadingHandle.Result != null)
                {
                    var sprite = Texture2dHelpers.Texture2dToSprite(textureLoadingHandle.Result);

                    request.AnswerRequest(vehicleSaveData, sprite);
                    request.Delete();

                    SendUpdatedEvent(vehicleSaveData, sprite);
                    
                    if (!_handlesBySaveData.ContainsKey(vehicleSaveData))
                    {
                        var operationHandle = new OperationHandleTexture2D(textureLoadingHandle, request.RequestingObject);
                        _handlesBySaveData.Add(vehicleSaveData, operationHandle);
                    }

                    yield break;
                }
                else
                {
                    Addressables.Release(textureLoadingHandle);
                }
            }

            Addressables.Release(locationsHandle);
        }

        /// <summary>
        /// Reads the saved file under the non-default filename. When the read succeeds with bytes,
        /// it decodes a sprite, refreshes the index, raises SnapshotUpdated and answers. Empty
        /// bytes are answered with null. A failed read is either handed to the snapshot taker or
        /// answered with null.
        /// </summary>
        private void LoadSnapshot(LoadingRequest request)
        {
            var vehicleSaveData = request.SaveData;
            var filename = _manager.ComputeFileName(vehicleSaveData, false);

            var dataArray = new byte[0];
            var loadResult = VehicleSnapshotSaveAdapter.LoadCarSnapshot(ref dataArray, filename);
            if (loadResult == LoadResult.Success)
            {
                if (dataArray != null && dataArray.Length != 0)
                {
                    // Request settings take precedence over the manager's default size. LoadImage
                    // resizes the texture to the decoded image, so this size only sets the initial
                    // allocation.
                    var snapshotSize = request.Settings != null ? request.Settings.SnapshotSize : _manager.GetSnapshotSize();

                    var texture = new Texture2D((int) snapshotSize.x, (int) snapshotSize.y, TextureFormat.ARGB32, false);
                    texture.LoadImage(dataArray);
                    var sprite = Texture2dHelpers.Texture2dToSprite(texture);

                    //refresh snapshot timestamp
                    RefreshSnapshotIndexForId(filename);

                    // The event fires after the index refresh and before the callback.
                    SendUpdatedEvent(vehicleSaveData, sprite);

                    request.AnswerRequest(vehicleSaveData, sprite);
                    request.Delete();
                    return;
                }

                IDrasarioLogger.LogError<RacingTags.SnapshotTags.RetrievingSnapshot>($"{this.GetType().Name}", $"Invalid loading result for file {filename}");

                request.AnswerRequest(vehicleSaveData, null);
                request.Delete();
                return;
            }

            if (request.TakeSnapshotIfNoneExists)
            {
                // The taker receives the request's callback directly and saves the taken snapshot
                // only when the adapter can save snapshots.
                var takeInfo = new VehicleSnapshotInfo {VehicleSaveData = vehicleSaveData, Filename = filename, BuildParameters = request.BuildParameters, SaveSnapshot = VehicleSnapshotSaveAdapter.CanSaveSnapshots()};

                _manager.SnapshotTaker.TakeSnapshot(takeInfo, request.Callback);
                request.Delete();
                return;
            }

            IDrasarioLogger.LogError<RacingTags.SnapshotTags.RetrievingSnapshot>($"{this.GetType().Name}", $"An error occured while loading the Snapshot {filename} returned with result {loadResult.ToString()}");
            request.AnswerRequest(vehicleSaveData, null);
            request.Delete();
        }

        #endregion
    }
}
