using System;
using Drasario.Common;
using Unity.Entities;
using Unity.Entities.Serialization;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// A Scriptable Object storing a Racing Line in a serialized manner,
    /// allowing for fast loading and retrieval of the racing line data at runtime.
    /// </summary>
    // Setup menu
    [CreateAssetMenu(fileName = "RacingLineContainer", menuName = "Drasario/Racing Line/Racing Line Container")]
    [Common.UseVisualElements]
    public class SerializedRacingLineContainer : ScriptableObject
    {
        /// <summary>
        /// In the case of any change to the serialization format, the version needs to be incremented.
        /// </summary>
        public const int CURRENT_VERSION = 1;

        // -------------------------------------------------------------------------------
        // Serialized data

        /// <summary>
        /// The version of the serialized racing line ScriptableObject.
        /// It is used to determine if the racing line data stored in _racingLineData follows the expected data format.
        /// </summary>
        [SerializeField] private int _version = -1;

        /// <summary>
        /// Serialized blob of the Racing Line set in the Editor
        /// with the RacingLineManager.
        /// </summary>
        [SerializeField] private byte[] _racingLineData;

        /// <summary>
        /// Tag name lists kept next to the blob, one array per tag category: routes, datapoints and
        /// zones.
        /// </summary>
        [SerializeField] private string[] _routeTagsMetadata;
        [SerializeField] private string[] _datapointTagsMetadata;
        [SerializeField] private string[] _zonesTagsMetadata;

        /// <summary>
        /// Gets the version of the data of the Scriptable Object.
        /// </summary>
        public int Version => _version;
        
        /// <summary>
        /// Both a version other than the -1 default and a non-null blob are required before
        /// Deserialize will attempt to read the data.
        /// </summary>
        public bool IsValid => _version != -1 && _racingLineData != null;

        internal string[] RouteTagsMetadata => _routeTagsMetadata;
        internal string[] DatapointTagsMetadata => _datapointTagsMetadata;
        internal string[] ZonesTagsMetadata => _zonesTagsMetadata;

        /// <summary>
        /// Byte-for-byte comparison of the serialized blobs; two containers with equal bytes hold
        /// the same racing line even if their tags metadata differ.
        /// </summary>
        internal static bool HaveSameRacingLineData(SerializedRacingLineContainer x, SerializedRacingLineContainer y)
        {
            // Neither container nor its byte array is checked for null here, so callers must pass
            // containers whose data has been set.
            byte[] xData = x._racingLineData;
            byte[] yData = y._racingLineData;

            int xLength = xData.Length;
            int yLength = yData.Length;

            // A length mismatch settles the result without scanning, e.g. 1024 bytes against 1020
            // bytes returns false at once.
            if (xLength != yLength)
            {
                return false;
            }

            for (int i = 0; i < xLength; i++)
            {
                if (xData[i] != yData[i])
                {
                    return false;
                }
            }

            return true;
        }

        public RacingLineDataContainer CreateRacingLineContainerFromData(
            int id,
            bool isDataOwner = true,
            bool bakeData = true)
        {
            // The return value of Deserialize is ignored, so on invalid data the container is
            // built from a default blob reference and an error is logged.
            Deserialize(out BlobAssetReference<RacingLineBlob> racingLineBlob);

            return new RacingLineDataContainer(id, racingLineBlob, isDataOwner, bakeData);
        }

        internal unsafe bool Deserialize(out BlobAssetReference<RacingLineBlob> racingLineBlob)
        {
            if (IsValid)
            {
                // The array is pinned so the reader can walk raw memory without the garbage
                // collector moving it during the read.
                fixed (byte* pData = _racingLineData)
                {
                    using (MemoryBinaryReader memoryBinaryReader = new MemoryBinaryReader(pData, _racingLineData.Length))
                    {
                        racingLineBlob = memoryBinaryReader.Read<RacingLineBlob>();
                    }
                }

                return true;
            }
            else
            {
                // The out parameter must be assigned on every path, so a default (unallocated)
                // reference is returned alongside false.
                racingLineBlob = new BlobAssetReference<RacingLineBlob>();
                IDrasarioLogger.LogError<RacingLineDOTSLoggerTag>("Couldn't deserialize the racing line of " + this.name + " ScriptableObject. The data is not valid.");
            }

            return false;
        }
    }
}
