/*
 * Defines the serialized form of spline decals, where each arc carries four 2D control points plus
 * widths, UV settings, a layer and a z-order. SplineDecalData reads or writes its arcs in one of
 * two formats, chosen by OldInputNomenclature, which must be set before Serialize is called. The
 * arc-array format serializes the arcs directly. The other format reads a name, 3D positions and
 * data points, and rebuilds the arcs from the positions with fixed default widths and UVs.
 */
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Terrain
{
    public struct ArcDecalData : ISerializable
    {
        public float[] points;      // x1,y1,x2, y2,x3,y3, x4,y4

        public float startRightWidth;
        public float startLeftWidth;
        public float endRightWidth;
        public float endLeftWidth;

        public UVType uvType;

        public float vStart;
        public float vEnd;

        public float uLeft;
        public float uRight;


        public byte layer;
        public byte zOrder;


        public enum UVType : byte
        {
            World,
            Unfold,
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref points, "p");

            serializer.Serialize(ref startRightWidth, "srw");
            serializer.Serialize(ref startLeftWidth, "slw");
            serializer.Serialize(ref endRightWidth, "erw");
            serializer.Serialize(ref endLeftWidth, "elw");

            // The enum goes through a byte copy so it round-trips as a single byte under the key
            // uvt, and on read the copy is cast back.
            byte zeit = (byte)uvType;
            serializer.Serialize(ref zeit, "uvt");
            uvType = (UVType)zeit;

            serializer.Serialize(ref vStart, "vs");
            serializer.Serialize(ref vEnd, "ve");

            serializer.Serialize(ref uLeft, "ul");
            serializer.Serialize(ref uRight, "ur");

            serializer.Serialize(ref layer, "l");
            serializer.Serialize(ref zOrder, "z");
        }
    }

    public struct SplineDataPointData : ISerializable
    {
        public float rightWidth;
        public float leftWidth;
        public int materialIndex;
        public float time;
        public float transitionLength;
        public int uvType;

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref leftWidth, "left_width");
            serializer.Serialize(ref materialIndex, "material_index");
            serializer.Serialize(ref rightWidth, "right_width");
            serializer.Serialize(ref time, "time");
            serializer.Serialize(ref transitionLength, "transition_length");
            serializer.Serialize(ref uvType, "uv_type");
        }
    }

    public class SplineDecalData : ISerializable, IVersionable
    {
        public static readonly byte CurrentVersion = 0;

        public ArcDecalData[] arcs;

        /// <summary>
        /// Holds this instance's own version, not the static CurrentVersion. It is set when
        /// writing, read from data only when CurrentVersion exceeds 0, returned by
        /// GetCurrentVersion and passed down to each arc.
        /// </summary>
        private byte _version;

        /// <summary>
        /// Selects the format used by Serialize: true uses the arc array, and the default false
        /// uses positions.
        /// </summary>
        private bool _oldInputNomenclature;

        private string _name;
        public bool OldInputNomenclature { set { _oldInputNomenclature = value; } }

        public byte GetCurrentVersion()
        {
            return _version;
        }
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            if(_oldInputNomenclature)
            {
                if (serializer.IsWriting())
                {
                    _version = CurrentVersion;
                }
                // With CurrentVersion at 0 the version key is neither read nor written, so on read
                // _version keeps its prior value, which is 0 for a fresh instance.
                if (serializer.IsReading() && CurrentVersion > 0)
                {
                    serializer.Serialize(ref _version, "version");
                }

                serializer.SerializeObjects(ref arcs, "arcs", _version);
            }
            else
            {
                serializer.Serialize(ref _name, "Name");

                List<Vector3> positions = null;
                serializer.Serialize(ref positions, "Positions");

                List<SplineDataPointData> dataPoints = null;
                serializer.SerializeObjects(ref dataPoints, "Data_points", (byte)0);

                // Consecutive arcs share an end point, so each arc after the first adds three
                // positions: 7 positions give (7 - 1) / 3 = 2 arcs using indices 0-3 and 3-6.
                // Fewer than 4 positions, including none, give 0 arcs because integer division
                // truncates toward zero.
                int arcsCount = (positions.Count - 1) / 3;

                arcs = new ArcDecalData[arcsCount];

                for (int i = 0; i < arcsCount; i++)
                {
                    arcs[i].points = new float[8];
                    int posIndex = i * 3;
                    // Only x and z are kept, which projects each position onto the horizontal
                    // plane and drops y.
                    arcs[i].points[0] = positions[posIndex].x;
                    arcs[i].points[1] = positions[posIndex].z;
                    arcs[i].points[2] = positions[posIndex + 1].x;
                    arcs[i].points[3] = positions[posIndex + 1].z;
                    arcs[i].points[4] = positions[posIndex + 2].x;
                    arcs[i].points[5] = positions[posIndex + 2].z;
                    arcs[i].points[6] = positions[posIndex + 3].x;
                    arcs[i].points[7] = positions[posIndex + 3].z;

                    // Every rebuilt arc gets the same defaults: width 2 on each side at both ends,
                    // world UVs spanning 0 to 1, layer 0 and z-order 0.
                    arcs[i].startRightWidth = 2.0f;
                    arcs[i].startLeftWidth = 2.0f;
                    arcs[i].endRightWidth = 2.0f;
                    arcs[i].endLeftWidth = 2.0f;

                    arcs[i].uvType = ArcDecalData.UVType.World;

                    arcs[i].vStart = 0.0f;
                    arcs[i].vEnd = 1.0f;

                    arcs[i].uLeft = 0.0f;
                    arcs[i].uRight = 1.0f;

                    arcs[i].layer = 0;
                    arcs[i].zOrder = 0;
                }
            }
        }
    }
}
