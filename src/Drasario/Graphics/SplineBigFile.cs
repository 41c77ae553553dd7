/*
 * Describes a streamed archive of spline data stored as one flat Vector3 array. Initialize
 * replaces the table of contents with a fresh SplineBigFileRoot and fills it from the shattered or
 * the monolithic root directory. The root's Serialize stores the spline count and then, when it is
 * nonzero, the points, with each spline taking a fixed run of Vector3Count entries. Finalize does
 * nothing.
 */
namespace Drasario.Graphics
{
    using System;
    using Common;
    using Serialization;
    using Streaming;
    using Streaming.BigFile;
    using UnityEngine;

    /// <summary>
    /// This header file stores all the splines within a single binary
    /// </summary>
    [Serializable, UseLegacyInspector]
    [CreateAssetMenu(fileName = "SplineBigFile", menuName = "Drasario/Graphics/Streaming/Spline Big File", order = 0)]
    public class SplineBigFile : BigFile
    {
        public static void Initialize(ref SplineBigFile bigFile, StreamingPreferencesSettings.BigFileType mode)
        {
            bigFile.TOC = bigFile.CreateTOCAndRoot();
            switch (mode)
            {
                case StreamingPreferencesSettings.BigFileType.Shattered:
                    bigFile.DeserializeTOC(bigFile.BigFileShatteredRootDir, bigFile.TOC);
                    break;
                case StreamingPreferencesSettings.BigFileType.Monolithic:
                    bigFile.DeserializeTOC(bigFile.BigFileMonolithicRootDir, bigFile.TOC);
                    break;
            }
        }

        public static void Finalize(ref SplineBigFile bigFile)
        {
        }

        /// <summary>
        /// Each spline takes this many consecutive entries, so spline i starts at index i * 6, and
        /// three splines need 18 entries.
        /// </summary>
        public static readonly int Vector3Count = 6;

        public override BigFileTOC CreateTOCAndRoot()
        {
            // The base result is discarded; the returned TOC has a SplineBigFileRoot, so
            // deserializing it fills the spline data.
            base.CreateTOCAndRoot();
            return new BigFileTOC(this)
            {
                Root = new SplineBigFileRoot(this)
            };
        }
    }

    public class SplineBigFileRoot : IBigFileRoot
    {
        public Vector3[] splinesData;
        public int splineCount;

        public SplineBigFileRoot(BigFile owner)
        : base(owner)
        { }

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);
            serializer.Serialize(ref this.splineCount, "SplineCount");
            // A zero count clears the array and stores no Splines entry, so files with no splines
            // carry no point data on either read or write.
            if (this.splineCount == 0)
            {
                splinesData = null;
                return;
            }
            if (serializer.IsReading())
            {
                // On read, 2 splines give 12 slots; when writing, splineCount must agree with
                // splinesData.Length divided by Vector3Count.
                this.splinesData = new Vector3[this.splineCount * SplineBigFile.Vector3Count];
            }
            serializer.Serialize(ref this.splinesData, "Splines");
        }
    }

    /// <summary>
    /// Spline counterpart of MeshBigFileTreeNode that only forwards its owning BigFile to the base.
    /// </summary>
    public class SplineBigFileTreeNode : IBigFileTreeNode
    {
        public SplineBigFileTreeNode(BigFile owner)
        : base(owner)
        { }
    }
}
