using System;
using System.IO;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Serialization;

#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.Streaming.BigFile
{
    [Serializable]
    public class BigFile : ScriptableObject
    {
        public  const string     DEFAULT_TOC_FILENAME                       = "BigFileTOC.txt"; // always txt because if the file changes we will need to clean  perforce
        public  const string     DEFAULT_MONOLITHIC_FILENAME                = "BigFileData.bgf";
        public const string      BIGFILE_PERFORCE_KEYWORD                   = "BigFile";
        public const string      BIG_FILE_CHANGELIST_TAG                    = "[BigFile]";

        public enum CookMode
        {
            ShatteredIncremental,
            ShatteredFull,
            MonolithicMerge,
            MonolithicIncremental,
            MonolithicFull
        }
        
        public enum CookPriority
        {
            VeryLow = 0,
            Low,
            Medium,
            High,
            VeryHigh, // The mode cooking that will be executed always first among the others of the chunk
        }
        
        [Tooltip("Name of the TOC file")]
        [SerializeField]    [FormerlySerializedAs("_name")] string      _bigFileName;
        public              string      Name        => _bigFileName;
        
        [SerializeField]    [FormerlySerializedAs("_targetSceneName")]
        [Tooltip("Use to add a directory after the platform dir")]
        string      _prefixDir = "PrefixDir";
        [SerializeField]
        [Tooltip("Empty is equal to big file's name")]
        string                  _bigFileDir;
        [SerializeField]        string      _bigFileShatteredRootDir = "BigFiles";

        string      _platformDir = "";
        
        public string      BigFileShatteredRootDir     => BuildBigFileDirPath(false);
        public string      BigFileMonolithicRootDir    => BuildBigFileDirPath(true);


        BigFileTOC                              _toc;
        public  BigFileTOC                      TOC
        {
            get => _toc;
            set => _toc = value;
        }

        bool                    _isCooking;
        public  bool            IsCooking       => _isCooking;

        bool                    _cookCanceled;
        public bool             CookCanceled    => _cookCanceled;

        CookMode                _curCookingMode;
        public  CookMode        CurCookingMode  => _curCookingMode;

        bool                    _isBuildingMonolithic;
        public  bool            IsBuildingMonolithic => _isBuildingMonolithic;

        FileHandle              _runtimeFileHandle = null;
        public  FileHandle      RuntimeFileHandle
        {
            get => _runtimeFileHandle;
            set => _runtimeFileHandle = value;
        }

        FileStream              _uniqueReadOnlyStream;
        public  FileStream      UniqueReadOnlyFileStream
        {
            get => _uniqueReadOnlyStream;
            set => _uniqueReadOnlyStream = value;
        }
        
        BinaryReader            _uniqueBinaryReader = null;
        public  BinaryReader    UniqueBinaryReader
        {
            get => _uniqueBinaryReader;
            set => _uniqueBinaryReader = value;
        }
        
        public static bool HasToIncrementalCook(CookMode cookMode)
        {
            switch(cookMode)
            {
                case CookMode.ShatteredIncremental:     return true;
                case CookMode.ShatteredFull:            return false;
                case CookMode.MonolithicIncremental:    return true;
                case CookMode.MonolithicFull:           return false;
                case CookMode.MonolithicMerge:          return false;
                default:
                    IDrasarioLogger.LogError<StreamingTags.BigFileTags>(BIGFILE_PERFORCE_KEYWORD, "Unhandled cook mode");
                    return false;
            }
        }

        public static bool HasToCookShatteredData(CookMode cookMode)
        {
            switch(cookMode)
            {
                case CookMode.ShatteredIncremental:     return true;
                case CookMode.ShatteredFull:            return true;
                case CookMode.MonolithicIncremental:    return true;
                case CookMode.MonolithicFull:           return true;
                case CookMode.MonolithicMerge:          return false;
                default: 
                    IDrasarioLogger.LogError<StreamingTags.BigFileTags>(BIGFILE_PERFORCE_KEYWORD, "Unhandled cook mode");
                    return false;
            }
        }

        public static bool HasToPackToMonolithicFile(CookMode cookMode)
        {
            switch(cookMode)
            {
                case CookMode.ShatteredIncremental:     return false;
                case CookMode.ShatteredFull:            return false;
                case CookMode.MonolithicIncremental:    return true;
                case CookMode.MonolithicFull:           return true;
                case CookMode.MonolithicMerge:          return true;
                default:
                    IDrasarioLogger.LogError<StreamingTags.BigFileTags>(BIGFILE_PERFORCE_KEYWORD, "Unhandled cook mode");
                    return false;
            }
        }
        
        public void OnEnable()
        {
            _toc                        = null;
            _isCooking                  = false;
            _cookCanceled               = false;
            _isBuildingMonolithic       = false;
            _curCookingMode             = CookMode.ShatteredIncremental;

            _platformDir = ComputePlatformDir();
        }
        
        public virtual void Unload()
        {
            if(_toc != null) 
            {
                _toc.Unload();
                _toc = null;
                if(_uniqueBinaryReader != null)
                {
                    _uniqueBinaryReader.Close();
                    _uniqueBinaryReader.Dispose();
                    _uniqueBinaryReader = null;
                }

                if(_uniqueReadOnlyStream != null)
                {
                    _uniqueReadOnlyStream.Close();
                    _uniqueReadOnlyStream.Dispose();
                    _uniqueReadOnlyStream = null;
                }
            }
            
            if(_runtimeFileHandle != null)
            {
                if(!AsyncFileHandle.IsClosed(in _runtimeFileHandle.asyncHandle))
                {
                    AsyncFileHandle.ScheduleCloseFile(ref _runtimeFileHandle.asyncHandle);
                    if(_runtimeFileHandle.asyncHandle.handle.IsValid())
                    {
                        _runtimeFileHandle.asyncHandle.handle.Complete();
                    }
                }
                
                _runtimeFileHandle = null;
            }
        }

        [Obsolete]
        public virtual string GetTOCFilename()
        {
            return DEFAULT_TOC_FILENAME;
        }

        [Obsolete]
        public virtual string GetMonolithicFilename()
        {
            return DEFAULT_MONOLITHIC_FILENAME;
        }
        
        public void SetSerializedFields(string bigFileName,
                                        string prefixDir,
                                        string shatteredDir)
        {
            _bigFileName                = bigFileName;
            _prefixDir                  = prefixDir;
            _bigFileShatteredRootDir    = shatteredDir;
        }

        public virtual BigFileTOC CreateTOCAndRoot()
        {
            _platformDir = ComputePlatformDir();
            return null;
        }

        protected void SerializeTOC(string bigFileRootDir, BigFileTOC toc)
        {
            if(Name == "")
            {
                Directory.CreateDirectory(bigFileRootDir);
                var generalTOC = bigFileRootDir + "/" + GetTOCFilename();
                FileUtils.RemoveReadOnly(generalTOC);
                toc.SaveToJson(generalTOC);
                return;
            }
            
            Directory.CreateDirectory(bigFileRootDir);
            var tocPath = bigFileRootDir + "/" + Name + "_TOC.txt";
            FileUtils.RemoveReadOnly(tocPath);
            toc.SaveToJson(tocPath);
        }
        
        protected bool DeserializeTOC(string bigFileRootDir, BigFileTOC toc)
        {
            //Handle previous TOC key
            if (File.Exists(bigFileRootDir + "/" + GetTOCFilename()))
            {
                return toc.LoadFromJson(bigFileRootDir + "/" + Name + "_TOC.txt") ||
                       toc.LoadFromJson(bigFileRootDir + "/" + GetTOCFilename());
            }
            return toc.LoadFromJson(bigFileRootDir + "/" + Name + "_TOC.txt");
        }

        string GetBigFileDir()
        {
            if (!string.IsNullOrEmpty(_bigFileDir))
                return _bigFileDir;
            
            return Name; 
        }

        RuntimePlatform ComputeRuntimePlatform()
        {
            return Application.platform;
        }

        string ComputePlatformDir()
        {
            RuntimePlatform platform = ComputeRuntimePlatform();
            
            switch(platform)
            {
                case RuntimePlatform.IPhonePlayer:              return "IOS";
                case RuntimePlatform.Switch:                    return "Switch";
                case RuntimePlatform.GameCoreXboxOne:           return "XboxOne";
                case RuntimePlatform.GameCoreXboxSeries:        return "XboxSeries";
                case RuntimePlatform.PS4:                       return "PS4";
                case RuntimePlatform.PS5:                       return "PS5";
                case RuntimePlatform.Android:                   return "Android";
            }

            return "Windows";
        }

        string BuildBigFileDirPath(bool isMonolithic)
        {
            if(isMonolithic)
                return Path.Combine(Application.streamingAssetsPath, _platformDir, _prefixDir, GetBigFileDir());
            else
                return Path.Combine(_bigFileShatteredRootDir, _platformDir, _prefixDir, GetBigFileDir());
        }
    }
}
