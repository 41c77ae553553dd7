/*
 * Base for analytics events: holds the fields common to every event, serializes them ahead of each
 * subclass's own fields, and posts the result as JSON. Initialize must run before the first
 * Serialize, because it computes the hashed user id and loads the story catalog used for the
 * progression count. Activate and Deactivate only toggle the active flag, which subclasses extend
 * to subscribe and unsubscribe. Dispose deactivates an active event before releasing the catalog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Platforms;
using Drasario.GCU3.Analytics.LoginServices;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Network;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Analytics
{
    public abstract class IBaseAnalyticsEvent : IDisposable, ISerializable
    {
        private const string SALT_KEY = "<SALT_KEY>";
        private const string SHA256_SEPARATOR = "/";
        /// <summary>
        /// Field names written by Serialize, which uses its own order rather than the order listed
        /// here.
        /// </summary>
        private const string EVENT_TYPE_KEY = "event_type";
        private const string EVENT_DATETIME_KEY = "event_datetime";
        private const string USER_ID_KEY = "user_id";
        private const string SESSION_ID_KEY = "session_id";
        private const string DORVOLIA_USER_ID = "dorvolia_user_id";
        private const string PLATFORM_KEY = "platform";
        private const string BUILD_KEY = "build";
        private const string SESSION_PLAYTIME_KEY = "session_playtime";
        private const string PROGRESSION_RACES_KEY = "progression_races";
        private const string DEVICE_DOCK_TYPE_KEY = "device_dock_type";
        
        private string _userId = string.Empty;
        private string _dorvoliaUserId = string.Empty;
        private string _platform = string.Empty;
        private string _build = string.Empty;

        private StoryCatalog _storyCatalog;
        private bool _isActive;
        
        protected abstract string EventType { get; }
        protected abstract void SerializeInternal(ISerializer serializer);
        protected bool IsActive => _isActive;

        public virtual void Initialize()
        {
            _userId = ComputeUserId();
            _platform = PlatformManager.Instance.CurrentPlatform.ToString();
            _dorvoliaUserId = "";
            _build = Application.version;
            _storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>();
        }

        public virtual void Activate()
        {
            _isActive = true;
        }

        public virtual void Deactivate()
        {
            _isActive = false;
        }

        public virtual void Dispose()
        {
            // Deactivating first lets subclass overrides detach their handlers before the catalog
            // reference is dropped.
            if (_isActive) Deactivate();
            _storyCatalog = null;
        }
        
        /// <summary>
        /// Joins SALT_KEY, the auth system name and the auth user id with "/", hashes the UTF-8
        /// bytes with SHA-256, and writes each byte as two lowercase hex digits. The result is a
        /// 64-character id that stays the same for the same login.
        /// </summary>
        private string ComputeUserId()
        {
            LoginStoreServicesUserHelper.GetAuthSystemInfoAndUserId(out string authSystemName, out string authUserId);
            StringBuilder sb = new StringBuilder();
            string salt = SALT_KEY + SHA256_SEPARATOR + authSystemName + SHA256_SEPARATOR + authUserId;
            byte[] bytes = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(salt));
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sums the mandatory events done in every chapter of every story book, read from the
        /// player's story progression save data; it needs _storyCatalog from Initialize.
        /// </summary>
        private int GetAllMandatoryEventsDoneCount()
        {
            GCU3StoryProgressionSaveData storySaveData = GCU3StoryProgressionHelper.GetStoryProgressionSaveData();
            int doneEventsCount = 0;
            foreach (var book in _storyCatalog.Data.Descriptions)
            {
                foreach (var chapter in book.Chapters)
                {
                    if (!storySaveData.TryGetChapterProgression(chapter.UniqueId,
                            out GCU3ChapterProgressionSaveData saveData))
                    {
                        // A chapter without progression data adds nothing to the sum.
                        continue;
                    }
                    doneEventsCount += saveData.GetMandatoryEventsDoneCount(chapter);
                }
            }

            return doneEventsCount;
        }

        private string GetDeviceDockType()
        {
            return string.Empty;
        }

        /// <summary>
        /// Writes the common fields in a fixed order and then the subclass fields, so subclass keys
        /// always follow progression_races. The timestamp, session playtime and progression count
        /// are computed anew on each call.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            string eventType = EventType;
            serializer.Serialize(ref eventType, EVENT_TYPE_KEY);
            
            // Uses UTC with seven fractional second digits and the invariant culture, so the text
            // does not change with the device locale.
            string eventDatetime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            serializer.Serialize(ref eventDatetime, EVENT_DATETIME_KEY);
            
            serializer.Serialize(ref _userId, USER_ID_KEY);
            
            string sessionId = AnalyticsEventManager.Instance.SessionId;
            serializer.Serialize(ref sessionId, SESSION_ID_KEY);
            
            // The key is written only for a non-blank value; Initialize sets it empty.
            if (!_dorvoliaUserId.IsNullOrWhiteSpace())
                serializer.Serialize(ref _dorvoliaUserId, DORVOLIA_USER_ID);
            
            serializer.Serialize(ref _platform, PLATFORM_KEY);
            
            string deviceDockType = GetDeviceDockType();
            serializer.Serialize(ref deviceDockType, DEVICE_DOCK_TYPE_KEY);
            
            serializer.Serialize(ref _build, BUILD_KEY);
            // Whole seconds since startup, with the fraction truncated.
            int sessionPlaytime = (int)Time.realtimeSinceStartup;
            serializer.Serialize(ref sessionPlaytime, SESSION_PLAYTIME_KEY);
            
            // Sent as a string, not as a number.
            string progressionRaces = GetAllMandatoryEventsDoneCount().ToString();
            serializer.Serialize(ref progressionRaces, PROGRESSION_RACES_KEY);
            
            SerializeInternal(serializer);
        }

        /// <summary>
        /// Builds the JSON synchronously before the first await, so a subclass may overwrite its
        /// fields right after the call without changing the text being sent.
        /// </summary>
        protected async void SendEvent()
        {
            AnalyticsRequestDTO<IBaseAnalyticsEvent> data = new()
            {
                projectId = "<PROJECT_ID>",
                topic = "gcu-3",
                messageData = this
            };

            JsonEncoder encoder = new JsonEncoder();
            encoder.WithIndent = true;
            
            // Open, root object begin and end, and Close bracket the serialization, and ToString
            // is read only after Close.
            encoder.Open();
            encoder.BeginRootObject();
            data.Serialize(encoder);
            encoder.EndRootObject();
            encoder.Close();

            string jsonData = encoder.ToString();
            // Removes the 17 characters after the first character of the encoded text, so the
            // payload that is sent depends on the encoder output keeping its layout.
            jsonData = jsonData.Remove(1, 17);
            
            await DorvoliaService.Instance.SendAnalytics(jsonData);
        }

        /// <summary>
        /// Writes to persistentDataPath/AnalyticsEvents/&lt;EventType&gt;.json, replacing earlier
        /// output of the same event type, and does nothing when persistent data cannot be written.
        /// </summary>
        private void CreateTestEventFile(string jsonData)
        {
            if (!FileSystemSingleton.CanWritePersistentData()) return;
            
            string directory = Application.persistentDataPath + "/AnalyticsEvents/";
            string path = directory + EventType + ".json";
            
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            
            File.WriteAllText(path, jsonData);
        }
    }
}
