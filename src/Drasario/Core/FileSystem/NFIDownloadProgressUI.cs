/*
 * Shows file download progress while the file system singleton updates files from the server.
 * Enabling subscribes to the singleton's start event; when it fires, an unawaited async loop
 * activates the download object, polls the singleton's completion every 100 ms, and rewrites the
 * localized text and gauge whenever the displayed file number changes, then deactivates the object
 * once updating stops.
 */
using System;
using System.Threading.Tasks;
using Drasario.Core.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Drasario.Core.FileSystem
{
	public class NFIDownloadProgressUI : UIBehaviour
    {
        #region Fields

        [SerializeField] private GameObject _objectToActivateWhenDownloading;

        [SerializeField] private TextMeshProUGUI _progressExplicitText;
        [SerializeField] private Image _fillableGauge;

        #endregion


        #region Methods

        protected override void OnEnable()
        {
            base.OnEnable();

            FileSystemSingleton.Instance.StartUpdatingFilesFromServer += OnStartUpdatingFilesFromServer;
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // HasInstance is checked first so unsubscribing is skipped when no singleton instance
            // exists.
            if (FileSystemSingleton.HasInstance)
            {
                FileSystemSingleton.Instance.StartUpdatingFilesFromServer -= OnStartUpdatingFilesFromServer;
            }
        }

        private async Task StartUpdatingDownloadProgress()
        {
            var fileSystemSingleton = FileSystemSingleton.Instance;
            var filesCount = fileSystemSingleton.UpdatingFilesFromServerCount;

            _objectToActivateWhenDownloading?.SetActive(true);

            string localizedRawText = LocalizationTools.RetrieveStaticLocalizedString("USERMESSAGE_LOCALFILESUPDATE");
            // The file total is substituted once; the %%itemAmount%% placeholder is left in place
            // and filled each time the file number changes below.
            localizedRawText = localizedRawText.Replace("%%count%%", filesCount.ToString());

            // Starts at -1 so the first loop pass differs from it and writes the text and gauge.
            int currentFile = -1;

            while (fileSystemSingleton.UpdatingFilesFromServer)
            {
                var completion = fileSystemSingleton.UpdatingFilesFromServerCompletion;
                // Shows the file currently being fetched, one-based and capped at the total: with
                // 10 files and completion 0.35, 1 + floor(3.5) = 4; at completion 1.0 the sum is
                // 11 and Min clamps it to 10.
                var fileNumber = Math.Min(filesCount, 1 + Mathf.FloorToInt(filesCount * completion));

                if (currentFile != fileNumber)
                {
                    currentFile = fileNumber;

                    if(_progressExplicitText != null)
                    {
                        _progressExplicitText.text = localizedRawText.Replace("%%itemAmount%%", currentFile.ToString());
                    }

                    if(_fillableGauge != null)
                    {
                        _fillableGauge.fillAmount = fileSystemSingleton.UpdatingFilesFromServerCompletion;
                    }
                }

                await Task.Delay(100);
            }

            _objectToActivateWhenDownloading?.SetActive(false);
        }

        #endregion


        #region Events

        /// <summary>
        /// The returned Task is discarded, so the loop runs on its own and any exception it throws
        /// is not observed here.
        /// </summary>
        private void OnStartUpdatingFilesFromServer() { StartUpdatingDownloadProgress(); }

        #endregion
    }
}
