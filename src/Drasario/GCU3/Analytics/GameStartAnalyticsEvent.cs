/*
 * Sends one "game_start" event with hardware details and the names of owned DLCs. Initialize fills
 * GPU, CPU and RAM from SystemInfo, then asynchronously asks the content store service about each
 * DLC in the content store parameters. Activate waits on a shared completion source, so the event
 * is not sent before the DLC check ends. Dispose cancels that pending wait.
 */
using System.Text;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.StoreCommon;
using Drasario.StoreContent;
using UnityEngine;

namespace Drasario.GCU3.Analytics
{
    public sealed class GameStartAnalyticsEvent : IBaseAnalyticsEvent
    {
        private string _gpu = string.Empty;
        private string _cpu = string.Empty;
        private string _controller = string.Empty;
        private string _ram = string.Empty;
        private string _dlc = string.Empty;
        /// <summary>
        /// Non-null only while the DLC check runs. Activate awaits it, and Initialize and Dispose
        /// each complete it at most once before clearing it.
        /// </summary>
        private TaskCompletionSource<bool> _taskCompletionSource;
        
        protected override string EventType => "game_start";

        public override void Dispose()
        {
            if (_taskCompletionSource != null)
            {
                _taskCompletionSource.SetCanceled();
                _taskCompletionSource = null;
            }
            
            base.Dispose();
        }

        public override async void Initialize()
        {
            base.Initialize();

            _gpu = SystemInfo.graphicsDeviceName;
            _cpu = SystemInfo.processorType;
            // systemMemorySize is in megabytes, so 16384 becomes "16384Mb".
            _ram = SystemInfo.systemMemorySize + "Mb";
            
            // Without a content store service the method returns before creating the completion
            // source, so Activate sends at once with an empty dlc value.
            if (!TrueSingleton<StoreSingleton>.Instance.TryGetService(out IContentStoreService contentStoreService)) return;
            
            ContentStoreParameters param = DatabaseManager.Instance.GetScriptableObject<ContentStoreParameters>();

            StringBuilder dlcStringBuilder = new StringBuilder();
            int dlcParameterCount = param.DLCs.Count;
            int dlcCount = 0;

            _taskCompletionSource = new TaskCompletionSource<bool>();
            
            // Checks run one at a time in parameter order, and owned names are joined with ", ",
            // e.g. A, B and C with A and C owned give "A, C".
            for (int i = 0; i < dlcParameterCount; i++)
            {
                DLCIdentifier identifier = param.DLCs[i];
                
                if (await contentStoreService.HasDLC(identifier.DLCGuid))
                {
                    if (dlcCount == 0) dlcStringBuilder.Append(identifier.Name);
                    else dlcStringBuilder.Append(", " + identifier.Name);
                    dlcCount++;
                }
            }

            _dlc = dlcStringBuilder.ToString();
            // The null check covers Dispose having cancelled and cleared the source during an
            // await, in which case no result is set.
            _taskCompletionSource?.SetResult(true);
            _taskCompletionSource = null;
        }

        public override async void Activate()
        {
            base.Activate();

            // If Initialize is still checking DLCs, the send waits for it; otherwise the event
            // goes out right away.
            if (_taskCompletionSource != null) 
                await _taskCompletionSource.Task;
            
            SendEvent();
        }

        protected override void SerializeInternal(ISerializer serializer)
        {
            serializer.Serialize(ref _gpu, "gpu");
            serializer.Serialize(ref _cpu, "cpu");
            serializer.Serialize(ref _controller, "controller");
            serializer.Serialize(ref _ram, "ram");
            serializer.Serialize(ref _dlc, "dlc");
        }
    }
}
