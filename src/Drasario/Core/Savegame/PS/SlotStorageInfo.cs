/*
 * Serializable settings block for a PlayStation save data slot, edited in the Unity inspector. It
 * holds the mount name, per-console size, icon paths, folder names and display texts, plus block
 * size and block count constants.
 */
using System;
using UnityEngine;
namespace Drasario.Core.Savegame.PS
{
    [Serializable]
    public sealed class SlotStorageInfo
    {
        public string MountName;

        /// <summary>
        /// With 64 KiB blocks, one MB is 16 blocks. The inspector minimum of 3 MB is therefore 48
        /// blocks, matching BLOCKS_MIN, and 1024 MB is 16384 blocks, matching BLOCKS_MAX.
        /// </summary>
        public const int MBYTES = 1024 * 1024;
        public const int BLOCK_SIZE_PS4 = 65536; // 64 Kb
        public const int BLOCKS_MIN_PS4 = 48;
        public const int BLOCKS_MAX_PS4 = 16384;

        public const int BLOCK_SIZE_PS5 = 65536; // 64 Kb
        public const int BLOCKS_MIN_PS5 = 48;
        public const int BLOCKS_MAX_PS5 = 16384;
        public static int MAX_TIME_MOUNTED = 15;

        [Tooltip("PS Save data total size (in MB)")][Range(3, 1024)] public ulong Size_PS4;
        [Range(3, 1024)] public ulong Size_PS5;
        public string IconPath_PS4;
        public string IconPath_PS5;
        public string TitleItem;

        [SerializeField] private string _folderName_PS5;
        [SerializeField] private string _folderName_PS4;
        public string Title;
        public string SubTitle;
        public string Detail;
    }
}
