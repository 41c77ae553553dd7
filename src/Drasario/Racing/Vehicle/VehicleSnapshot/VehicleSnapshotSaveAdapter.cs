/*
 * Stores and reads car snapshot PNGs and the snapshot index through the SavegameWriter singleton,
 * checking first that the device has local storage. Snapshot calls take only the middle part of a
 * name and build the full path with GenerateCarSnapshotPath, while index calls use the manager's
 * fixed index path. SaveCarSnapshot and SaveVehicleSnapshotIndex also need the writer to authorize
 * saving. The class holds no state of its own.
 */
using Drasario.Core.Platforms;
using Drasario.Core.Savegame;
using System.IO;

namespace Drasario.Racing.Vehicle.VehicleSnapshot
{
    public static class VehicleSnapshotSaveAdapter
    {
        /// <summary>
        /// Most calls below return early when the device has no local storage; the result value
        /// differs per call.
        /// </summary>
        public static bool CanSaveSnapshots()
        {
            return DeviceHelper.HasLocalStorage();
        }

        public static SaveResult SaveCarSnapshot(byte[] data, string filename)
        {
            if (!DeviceHelper.HasLocalStorage())
                return SaveResult.PlatformError;

            // When saving is not authorized the result is PlatformError, the same as having no
            // local storage, so callers cannot tell the two cases apart.
            if (TrueSingleton<SavegameWriter>.Instance.GetAuthorizeSave())
            {
                return SaveCarSnapshotData(data, filename);
            }

            return SaveResult.PlatformError;
        }

        /// <summary>
        /// This skips the authorization check, so calling it directly writes even when
        /// SaveCarSnapshot would refuse.
        /// </summary>
        public static SaveResult SaveCarSnapshotData(byte[] carSnapshotData, string filename)
        {
            // Without local storage this reports Success while writing nothing, unlike
            // SaveCarSnapshot, which reports PlatformError.
            if (!DeviceHelper.HasLocalStorage())
                return SaveResult.Success;

            var path = GenerateCarSnapshotPath(filename);

            return TrueSingleton<SavegameWriter>.Instance.Save(carSnapshotData, path);
        }

        public static LoadResult LoadCarSnapshot(ref byte[] carSnapshotData, string filename)
        {
            if (!DeviceHelper.HasLocalStorage())
                return LoadResult.NotAvailable;

            var path = GenerateCarSnapshotPath(filename);

            return TrueSingleton<SavegameWriter>.Instance.Load(ref carSnapshotData, path);
        }

        public static void DeleteSnapshot(string filename)
        {
            if (!DeviceHelper.HasLocalStorage())
                return;

            var path = GenerateCarSnapshotPath(filename);

            TrueSingleton<SavegameWriter>.Instance.Delete(path);
        }

        public static void ClearSnapshotsFolder()
        {
            if (!DeviceHelper.HasLocalStorage())
                return;

            // The index path, carsnapshots/SnapshotsIndex.ix, lies inside this folder.
            TrueSingleton<SavegameWriter>.Instance.DeleteDirectory(VehicleSnapshotManager.SnapshotFolderPath);
        }

        public static SaveResult SaveVehicleSnapshotIndex(byte[] snapshotIndexData)
        {
            if (!DeviceHelper.HasLocalStorage())
                return SaveResult.PlatformError;

            if (TrueSingleton<SavegameWriter>.Instance.GetAuthorizeSave())
            {
                // The index is written at carsnapshots/SnapshotsIndex.ix, in the same folder as
                // the snapshots.
                return TrueSingleton<SavegameWriter>.Instance.Save(snapshotIndexData, VehicleSnapshotManager.SnapshotIndexPath);
            }

            return SaveResult.PlatformError;
        }

        public static LoadResult LoadVehicleSnapshotIndex(ref byte[] snapshotIndexData)
        {
            if (!DeviceHelper.HasLocalStorage())
                return LoadResult.NotAvailable;

            return TrueSingleton<SavegameWriter>.Instance.Load(ref snapshotIndexData, VehicleSnapshotManager.SnapshotIndexPath);
        }

        public static bool DoesSnapshotExist(string filename)
        {
            // Without local storage this returns false, so a caller cannot tell missing storage
            // from a missing file.
            if (!DeviceHelper.HasLocalStorage())
                return false;

            var path = GenerateCarSnapshotPath(filename);

            return TrueSingleton<SavegameWriter>.Instance.HasSave(path);
        }

        public static string[] GetExistingSnapshotNames()
        {
            // Returns null, not an empty array, without local storage.
            if (!DeviceHelper.HasLocalStorage())
                return null;

            return TrueSingleton<SavegameWriter>.Instance.GetFileNamesFromDirectory(VehicleSnapshotManager.SnapshotFolderPath);
        }

        /// <summary>
        /// The filename is the middle part only; for "-42" the path is
        /// carsnapshots/snapshot-42.png.
        /// </summary>
        private static string GenerateCarSnapshotPath(string filename)
        {
            string basename = string.Format(VehicleSnapshotManager.SnapshotNameFormat, filename);
            // Path.Combine uses the platform's directory separator, so on Windows this gives
            // carsnapshots\snapshot-42.png, while SnapshotIndexPath always uses a forward slash.
            return Path.Combine(VehicleSnapshotManager.SnapshotFolderPath, basename);
        }
    }
}
