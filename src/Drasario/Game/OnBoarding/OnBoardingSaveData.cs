/*
 * Top-level onboarding save holding one OnBoardingContainerSaveData per container, matched by the
 * int hash of each container's UniqueId. Serialization handles a version byte first; a save whose
 * version cannot be read loads as version 1 and its container list is skipped. Passes against the
 * OnBoardingCatalog add records for new containers, rebuild never-started ones whose container
 * allows it, and finish containers whose auto-validation condition holds. IsDirty combines the
 * records' flags with this object's own.
 */
using System.Collections.Generic;

namespace Drasario.Game.OnBoarding
{
    public class OnBoardingSaveData : IOnBoardingBaseSaveData, Serialization.IVersionable
    {
        #region Members
        /// <summary>
        /// Holds the version read from the save or last written; it starts at the current version.
        /// </summary>
        private byte _serializedVersion = CURRENT_VERSION;
        private List<OnBoardingContainerSaveData> _containerSaveDataList = new List<OnBoardingContainerSaveData>();
        /// <summary>
        /// Version 2 is the first layout that carries the container list, as Serialize shows.
        /// </summary>
        private static readonly byte CURRENT_VERSION = 2;

        #endregion

        #region Serialization
        public override void Serialize(Serialization.ISerializer serializer, byte parentDataVersion = 0)
        {
            this.HandleVersion(serializer);
            // Version 1 data carries no list, so the list stays as it was, empty on a fresh
            // instance.
            if (_serializedVersion > 1)
            {
                serializer.SerializeObjects(ref _containerSaveDataList, "_containerSaveDataList");
            }
        }

        private void HandleVersion(Serialization.ISerializer serializer)
        {
            // Writing always stamps the current version, so a record loaded as version 1 is saved
            // as version 2.
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }
            
            // A failed read is taken as an old save without this field; a failed write is rethrown
            // unchanged.
            try
            {
                serializer.Serialize(ref _serializedVersion, "v");
            }
            catch (System.Exception)
            {
                if (serializer.IsReading())
                {
                    Common.IDrasarioLogger.Log<GameTags.OnBoarding>("Loading OnBoarding from the deprecated Profile serialization. Current save will be discarded, sorry about that.");
                    _serializedVersion = 1;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Explicit interface implementation, reachable only through an IVersionable reference.
        /// </summary>
        byte Serialization.IVersionable.GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        #endregion

        #region Delete
        /// <summary>
        /// Each record is deleted through the shared helper before the list is dropped; the list is
        /// null afterwards.
        /// </summary>
        public override void Delete()
        {
            Common.IDeletableHelper.DeleteList(_containerSaveDataList);
            _containerSaveDataList = null;
            base.Delete();
        }
        #endregion

        #region Reset
        /// <summary>
        /// Each record is reset and the list emptied, so no containers remain until
        /// AddMissingContainerSaveData runs again.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            if(_containerSaveDataList != null)
            {
                foreach (OnBoardingContainerSaveData onBoardingContainerSaveData in _containerSaveDataList)
                {
                    onBoardingContainerSaveData?.Reset();
                }
                _containerSaveDataList.Clear();
            }            
        }

        #endregion

        #region Getters
        /// <summary>
        /// Linear search that skips null entries and returns the first record with a matching id,
        /// or null.
        /// </summary>
        public OnBoardingContainerSaveData GetContainerSaveDataById(int uniqueId)
        {
            int count = _containerSaveDataList.Count;
            for (int i = 0; i < count; i++)
            {
                OnBoardingContainerSaveData containerSaveData = _containerSaveDataList[i];
                if (containerSaveData != null && containerSaveData.UniqueId == uniqueId)
                {
                    return containerSaveData;
                }
            }
            return null;
        }

        #endregion        

        #region Add missing container save data
        /// <summary>
        /// Each entry is looked up again in the catalog, so containers absent from it are skipped.
        /// A default record is appended only when none exists for the id hash, so a second call
        /// with the same list adds nothing. Records keep their order of first addition.
        /// </summary>
        public void AddMissingContainerSaveData(List<OnBoardingContainer> orderedContainerList)
        {
            OnBoardingCatalog onBoardingCatalog = Drasario.Core.FileSystem.DatabaseManager.Instance.GetCatalog<OnBoardingCatalog>();

            int count = orderedContainerList.Count;
            for (int i = 0; i < count; i++)
            {
                OnBoardingContainer container = onBoardingCatalog.Data.GetDescription(orderedContainerList[i].UniqueId);
                if (container != null)
                {
                    OnBoardingContainerSaveData containerSaveData = GetContainerSaveDataById(container.UniqueId.GetHashCode());
                    if (containerSaveData == null)
                    {
                        containerSaveData = new OnBoardingContainerSaveData();
                        containerSaveData.CreateDefaultValues(container);
                        _containerSaveDataList.Add(containerSaveData);
                        SetDirty();
                    }
                }
            }
        }

        #endregion

        #region Refresh ContainerSaveData version
        public void UpdateContainerSaveDataVersionIfNeverStarted()
        {
            OnBoardingCatalog onBoardingCatalog = Drasario.Core.FileSystem.DatabaseManager.Instance.GetCatalog<OnBoardingCatalog>();
            int count = _containerSaveDataList.Count;
            for (int i= 0; i < count; i++)
            {
                OnBoardingContainerSaveData containerSaveData = _containerSaveDataList[i];
                // Only NotStarted records are considered; for those whose container allows
                // regeneration, CreateDefaultValues rebuilds the id, version and step data from
                // the current catalog.
                if (containerSaveData.State == OnBoardingContainerSaveData.ContainerState.NotStarted)
                {
                    // refresh if it is allow
                    OnBoardingContainer container = onBoardingCatalog.GetDescription((Core.UniqueId)containerSaveData.UniqueId);
                    if (container != null && container.CanRegenerateStepSystemVersion())
                    {
                        containerSaveData.CreateDefaultValues(container);
                        SetDirty();   
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Finished records are skipped; any other record becomes Finished when its container's
        /// auto-validation condition is true, which dirties it through SetNewState.
        /// </summary>
        public void CheckAutoValidationConditions()
        {
            OnBoardingCatalog onBoardingCatalog = Drasario.Core.FileSystem.DatabaseManager.Instance.GetCatalog<OnBoardingCatalog>();
            int count = _containerSaveDataList.Count;
            for (int i = 0; i < count; i++)
            {
                OnBoardingContainerSaveData containerSaveData = _containerSaveDataList[i];
                if(containerSaveData.State != OnBoardingContainerSaveData.ContainerState.Finished)
                {
                    OnBoardingContainer container = onBoardingCatalog.GetDescription((Core.UniqueId)containerSaveData.UniqueId);
                    if (container != null && container.EvaluateAutoValidationCondition())
                    {
                        containerSaveData.SetStateFinished();
                    }
                }
            }
        }

        /// <summary>
        /// Shallow copy: the list is new but the records are shared, so changing a record changes
        /// this save.
        /// </summary>
        public List<OnBoardingContainerSaveData> ConstructSaveDataNewList()
        {
            return new List<OnBoardingContainerSaveData>(_containerSaveDataList);
        }

        #region Dirty
        /// <summary>
        /// Returns true at the first dirty record, otherwise falls back to this object's own flag.
        /// </summary>
        public override bool IsDirty()
        {
            int count = _containerSaveDataList.Count;
            for (int i = 0; i < count; i++)
            {
                if(_containerSaveDataList[i].IsDirty())
                {
                    return true;
                }
            }
            return base.IsDirty();
        }

        #endregion
    }
}
