/*
 * Scene-scoped manager that owns the snapshot database and taker, builds snapshot file names, and
 * prepares the snapshot scene. Start creates the database, the taker and a chain of name
 * formatters, and subscribes to game-mode stop, which releases pending handles, stops the taker's
 * coroutine and unloads. GetReadyForSnapshot finds the tagged root or additively loads the
 * snapshot scene, then instantiates the maker under that root. UnloadAfterSnapshots destroys the
 * maker and unloads the scene only if this manager loaded it. File names are built from
 * separator-led parts and read back by GetVehicleIdFromFile, which parses the last numeric part as
 * a vehicle id.
 */
using Drasario.Common;
using Drasario.Core;

namespace Drasario.Racing.Vehicle.VehicleSnapshot
{
    using Save;
    using System;
    using System.Text;
    using System.Collections;
    using System.Collections.Generic;
    using Core.Game;
    using Core.Savegame;
    using Racing.Vehicle.VehicleSnapshot.Helpers;
    using Racing.Vehicle.VehicleSnapshot.NameFormatter;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using Drasario.Racing.Actor.VehicleActor;
    using System.Text.RegularExpressions;
    using Drasario.Core.Platforms;

    /// <summary>
    /// This manager is only usable inside the DefaultSnapshotScene since it calls an scene asynchronous loading and does unloading after snapshots.
    /// </summary>
    public class VehicleSnapshotManager : IGenericManager<VehicleSnapshotManager>
    {
        /// <summary>
        /// Used both when building names in ComputeFileName and when splitting them in
        /// GetVehicleIdFromFile, so both must agree.
        /// </summary>
        private static readonly char FILENAME_PART_SEPARATOR = '-';
        /// <summary>
        /// With the arguments used below, this expands to \b(snapshot)?(-\d+)+(\.png)?\b. The {2}
        /// slot receives ".png" right after a backslash, so the dot is escaped. For example, it
        /// matches "snapshot-12-345.png".
        /// </summary>
        private static readonly string FILENAME_REGEX_FORMAT = @"\b({0})?({1}\d+)+(\{2})?\b";

        private static readonly string SNAPSHOTS_FOLDER_PATH = "carsnapshots";
        private static readonly string SNAPSHOT_INDEX_PATH = "SnapshotsIndex.ix";
        private static readonly string SNAPSHOT_NAME_START = "snapshot";
        private static readonly string SNAPSHOT_FILEFORMAT = @".png";

        private static string _snapshotIndexPath = null;
        /// <summary>
        /// Complete path of the snapshots index
        /// </summary>
        public static string SnapshotIndexPath
        {
            get
            {
                if (_snapshotIndexPath == null)
                {
                    // Example result: "carsnapshots/SnapshotsIndex.ix". It is built once and
                    // cached in the static field.
                    _snapshotIndexPath = $"{SNAPSHOTS_FOLDER_PATH}/{SNAPSHOT_INDEX_PATH}";
                }
                return _snapshotIndexPath;
            }
        }

        /// <summary>
        /// Complete path of the folder containing snapshots
        /// </summary>
        public static string SnapshotFolderPath
        {
            get
            {
                return SNAPSHOTS_FOLDER_PATH;
            }
        }

        private static string _snapshotNameFormat = null;
        /// <summary>
        /// Format of a snapshot file name
        /// </summary>
        public static string SnapshotNameFormat
        {
            get
            {
                if (_snapshotNameFormat == null)
                {
                    // The doubled braces survive interpolation as a literal {0}, giving
                    // "snapshot{0}.png", into which a computed name part can later be formatted.
                    _snapshotNameFormat = $"{SNAPSHOT_NAME_START}{{0}}{SNAPSHOT_FILEFORMAT}";
                }
                return _snapshotNameFormat;
            }
        }

        /// <summary>
        /// Built once on first use per instance and cleared in OnDestroy.
        /// </summary>
        private Regex SnapshotNameRegex
        {
            get
            {
                if (_snapshotNameRegex == null)
                {
                    string regexFormat = string.Format(FILENAME_REGEX_FORMAT, SNAPSHOT_NAME_START, FILENAME_PART_SEPARATOR.ToString(), SNAPSHOT_FILEFORMAT);
                    _snapshotNameRegex = new Regex(regexFormat);
                }
                return _snapshotNameRegex;
            }
        }

        [SerializeField] private VehicleSnapshotSettings _settings = new VehicleSnapshotSettings();
        [SerializeField] private List<DecoratorType> _decoratorTypes = new List<DecoratorType>();
        [SerializeField] private VehicleSnapshotMaker _snapshotMakerPrefab;
        [SerializeField] private GameObject _actorPrefab;
        /// <summary>
        /// Passed to the database constructor in Start. Changes after Start have no effect.
        /// </summary>
        [SerializeField] private int _maxSnapshotSavesCount = 50;
        [SerializeField] private bool _useDefaultSnapshots;
        [SerializeField] private string _snapshotScenePath = "";
        [SerializeField] private string _snapshotRootTag = "";
        
        private VehicleSnapshotDatabase _snapshotDatabase;
        private VehicleSnapshotTaker _snapshotTaker;

        private VehicleSnapshotMaker _snapshotMakerInstance;
        private IVehicleSnapshotNameFormatter _nameFormatter;
        private StringBuilder _nameBuilder;

        private Regex _snapshotNameRegex;
        private Transform _snapshotActorRootTransform;
        /// <summary>
        /// True only when this manager loaded the snapshot scene itself, so UnloadAfterSnapshots
        /// never unloads a scene that was already present.
        /// </summary>
        private bool _isSnapshotSceneLoaded;
        private bool _isReadyForSnapshot;

        public VehicleSnapshotDatabase SnapshotDatabase => _snapshotDatabase;
        public VehicleSnapshotTaker SnapshotTaker => _snapshotTaker;
        public VehicleSnapshotMaker SnapshotMakerInstance => _snapshotMakerInstance;
        public Transform SnapshotActorRootTransform { get => _snapshotActorRootTransform; set => _snapshotActorRootTransform = value; }
        public bool IsReadyForSnapshot => _isReadyForSnapshot;
        public bool UseDefaultSnapshots => _useDefaultSnapshots;

        protected override void Start()
        {
            base.Start();

            _snapshotDatabase = new VehicleSnapshotDatabase(this, _maxSnapshotSavesCount, _useDefaultSnapshots);
            _snapshotTaker = new VehicleSnapshotTaker(this);

            _nameFormatter = new DefaultSnapshotNameFormatter();
            // Example: with decorators [A, B], B wraps the default formatter first and A then
            // wraps B, giving A(B(Default)). Each type must have a constructor taking the inner
            // formatter. Names that Type.GetType cannot resolve are skipped.
            for (int i = _decoratorTypes.Count - 1; i >= 0; i--) // reversed iteration to apply decorators from last to first
            {
                var type = Type.GetType(_decoratorTypes[i].TypeName);
                if (type != null)
                {
                    _nameFormatter = Activator.CreateInstance(type, _nameFormatter) as IVehicleSnapshotNameFormatter;
                }
            }
            // The `as` cast yields null when a created type does not implement the interface. If
            // that leaves the chain null, the plain default formatter is used.
            if (_nameFormatter == null)
            {
                _nameFormatter = new DefaultSnapshotNameFormatter();
            }

            _nameBuilder = new StringBuilder();

            // Unsubscribed in OnDestroy, guarded by HasInstance.
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += OnGameModeStopped;
        }

        private void OnGameModeStopped(IGameMode gameMode)
        {
            _snapshotDatabase.ReleasePendingHandles();
            _snapshotTaker.StopSnapshoTakingCoroutine();
            UnloadAfterSnapshots();
        }

        /// <summary>
        /// Teardown order: unsubscribe, stop coroutines, destroy the maker and unload the scene,
        /// then delete the helpers that hold resources.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= OnGameModeStopped;
            }

            StopAllCoroutines();

            UnloadAfterSnapshots();

            if (_snapshotTaker != null)
            {
                _snapshotTaker.Delete();
                _snapshotTaker = null;
            }

            if (_snapshotDatabase != null)
            {
                _snapshotDatabase.Delete();
                _snapshotDatabase = null;
            }

            if (_nameFormatter != null)
            {
                _nameFormatter.Delete();
                _nameFormatter = null;
            }

            if (_nameBuilder != null)
            {
                _nameBuilder.Clear();
                _nameBuilder = null;
            }

            _snapshotNameRegex = null;
        }

        /// <summary>
        /// A coroutine. Both flags are cleared first, so IsReadyForSnapshot stays false until a
        /// maker has been instantiated under the root.
        /// </summary>
        public IEnumerator GetReadyForSnapshot()
        {
            _isSnapshotSceneLoaded = false;
            _isReadyForSnapshot = false;

            // Fast path when the tagged root already exists: no scene load happens, and
            // _isSnapshotSceneLoaded stays false.
            var rootObject = GameObject.FindWithTag(_snapshotRootTag);
            if (rootObject != null)
            {
                _snapshotActorRootTransform = rootObject.transform;
                InstantiateMaker(_snapshotActorRootTransform);
                _isReadyForSnapshot = true;
            }
            else
            {
                AsyncOperation sceneLoadOperation = SceneManager.LoadSceneAsync(_snapshotScenePath, LoadSceneMode.Additive);
                // Waits one frame per iteration until the additive load completes.
                while (!sceneLoadOperation.isDone)
                {
                    yield return null;
                }

                rootObject = GameObject.FindWithTag(_snapshotRootTag);
                if (rootObject == null)
                {
                    IDrasarioLogger.LogError<RacingTags.SnapshotTags>(GetType().Name, $"No object with the tag {_snapshotRootTag} was found !", null);
                    yield break;
                }

                _snapshotActorRootTransform = rootObject.transform;
                InstantiateMaker(_snapshotActorRootTransform);
                _isReadyForSnapshot = true;
                _isSnapshotSceneLoaded = true;
            }
        }

        /// <summary>
        /// Safe to call repeatedly. After the first call the maker is null and the loaded flag is
        /// false, so later calls only clear the ready flag.
        /// </summary>
        public void UnloadAfterSnapshots()
        {
            _isReadyForSnapshot = false;
            if (_snapshotMakerInstance != null)
            {
                // DestroyImmediate removes the maker now rather than at the end of the frame.
                UnityEngine.Object.DestroyImmediate(_snapshotMakerInstance.gameObject);
                _snapshotMakerInstance = null;
            }

            if (_isSnapshotSceneLoaded)
            {
                _isSnapshotSceneLoaded = false;
                SceneManager.UnloadSceneAsync(_snapshotScenePath);
            }
        }

        private void InstantiateMaker(Transform parent)
        {
            // With no prefab assigned, no maker is created and SnapshotMakerInstance stays null,
            // while the callers still set the ready flag.
            if (_snapshotMakerPrefab != null)
            {
                _snapshotMakerInstance = Instantiate(_snapshotMakerPrefab);
                _snapshotMakerInstance.transform.SetParent(parent);
            }
        }

        /// <summary>
        /// Example: "snapshot-7-1042.png" loses "snapshot" and ".png" to become "-7-1042", splits
        /// into ["", "7", "1042"], and yields id 1042. A name that fails the regex, or whose last
        /// part is not an int, gives UniqueId.Invalid.
        /// </summary>
        public UniqueId GetVehicleIdFromFile(string filename)
        {
            UniqueId result = UniqueId.Invalid;
            if (SnapshotNameRegex.IsMatch(filename))
            {
                var filenameParts = filename.Replace(SNAPSHOT_NAME_START, "").Replace(SNAPSHOT_FILEFORMAT, "").Split(FILENAME_PART_SEPARATOR);
                if (filenameParts.Length > 0 
                && int.TryParse(filenameParts[filenameParts.Length - 1], out int id))
                {
                    result = (UniqueId)id;
                }
            }
            return result;
        }

        /// <summary>
        /// Reuses the shared _nameBuilder, so the result must be taken before the next call. The
        /// string holds only the separator-led parts, without the prefix or extension. A default
        /// snapshot gives "-" plus the model id, for example "-1042".
        /// </summary>
        public string ComputeFileName(VehicleSaveData vehicleSaveData, bool isDefaultSnapshot = false)
        {
            _nameBuilder.Clear();

            if (!isDefaultSnapshot)
            {
                _nameFormatter.AppendFormat(vehicleSaveData, FILENAME_PART_SEPARATOR, ref _nameBuilder);
            }
            else
            {
                _nameBuilder.Append(FILENAME_PART_SEPARATOR);
                _nameBuilder.Append(vehicleSaveData.VehicleModel.UniqueId);
            }

            return _nameBuilder.ToString();
        }

        public string GetDefaultSnapshotsPath()
        {
            if (_settings != null)
            {
                return _settings.DefaultSnapshotsPath;
            }

            return string.Empty;
        }

        /// <summary>
        /// Size of a snapshot in pixels (width x height)
        /// </summary>
        public Vector2 GetSnapshotSize()
        {
            if (_settings != null)
            {
                return _settings.SnapshotSize;
            }

            return Vector2.zero;
        }

        /// <summary>
        /// Creates a basic VehicleActorBuildParameters containing the informations needed to make an empty VehicleActor at the right location with the right model.
        /// If spawnTransform is null, the snapshotsActorRootTransform will be taken as spawnTransform.
        /// </summary>
        public VehicleActorBuildParameters GenerateBuildParameters(VehicleSaveData vehicleSaveData, Transform spawnTransform = null, string name = "SnapshotActor")
        {
            if (spawnTransform == null)
            {
                // _snapshotActorRootTransform is set only by GetReadyForSnapshot or the property
                // setter, so before either runs this fallback can also be null.
                spawnTransform = _snapshotActorRootTransform;
            }
            return new VehicleActorBuildParameters(_actorPrefab, vehicleSaveData, name, spawnTransform, null, IVehicleActorNetworkModule.NetworkInitializationParameters.INVALID, null, true);
        }
    }
}
