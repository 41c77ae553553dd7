/*
 * Loads spline decal descriptions from JSON files in a directory and turns every arc into one
 * packed 4x4 matrix plus a world-space XZ bounding rectangle, so that callers can later fetch the
 * matrices whose rectangles overlap a region. Load reads and decodes every file first, then
 * flattens all arcs of all splines, sorts them by z order and fills two lists kept index-aligned.
 * GetBounds and Encapsulate build the rectangle by sampling the curve edges. GetSplinesWithinBbox
 * only returns data after Load has filled the lists.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Terrain
{
    [CreateAssetMenu(fileName = "SplineDecalsLibrary", menuName = "Drasario/Terrain/Spline decals library", order = 0)]
    public class SplineDecalsLibrary : ScriptableObject
    {
        /// <summary>
        /// Directory scanned for "*.json" files; a relative path resolves against the process
        /// working directory.
        /// </summary>
        [SerializeField]
        private string _SplineDecalsDescsPath = "Worlds/XXX/SplineDecalsDescs";

        /// <summary>
        /// Parallel to _bounds: entry i of both describes the same arc. Neither list is serialized,
        /// so both stay empty until Load runs.
        /// </summary>
        List<Matrix4x4> _splines = new List<Matrix4x4>();
        List<Rect> _bounds = new List<Rect>();

        public void Load()
        {
            //##################### -- Load desc decals in big file -- ################################################
            const bool oldFormat = false;
            // When the directory is missing nothing is cleared, so matrices from an earlier Load
            // stay in place.
            if (Directory.Exists(_SplineDecalsDescsPath))
            {
                string[] jsons = Directory.GetFiles(_SplineDecalsDescsPath, "*.json");

                // Load al desc files
                List<SplineDecalData> loadedDescs = null;
                loadedDescs = new List<SplineDecalData>(jsons.Length);
                foreach (string jsonFilePath in jsons)
                {
                    var ser = File.ReadAllText(jsonFilePath);
                    if (oldFormat)
                    {
                        SplineDecalData curDescs = new SplineDecalData();
                        curDescs.OldInputNomenclature = true;
                        JsonDecoder.SerializeAll(ser, ref curDescs, "asset", 0); // Deserialize
                        loadedDescs.Add(curDescs);
                    }
                    else
                    {
                        // Each file holds a "Splines" list, appended in file order to the
                        // descriptions read so far.
                        var reader = new JsonDecoder(ser);
                        reader.Open();
                        List<SplineDecalData> splines = null;
                        reader.SerializeObjects(ref splines, "Splines", 0); // Deserialize
                        loadedDescs.AddRange(splines);
                        reader.Close();
                    }
                }


                var loadedSplines = loadedDescs.ToArray();

                // Clearing comes after all files are read, so a later Load replaces the earlier
                // results rather than adding to them.
                _splines.Clear();
                _bounds.Clear();

                var arcs = new List<ArcDecalData>();
                foreach (var spline in loadedSplines)
                {
                    arcs.AddRange(spline.arcs);
                }

                // OrderBy is stable, so arcs with equal zOrder keep the order of their files and
                // splines.
                foreach (var arc in arcs.OrderBy(x => x.zOrder))
                {
                    // Rows 0 and 1 carry the four control points as x,z pairs, row 2 the four edge
                    // widths, row 3 packed flags, u range and v range.
                    Matrix4x4 os2Ws = Matrix4x4.identity;
                    os2Ws.m00 = arc.points[0];
                    os2Ws.m01 = arc.points[1];
                    os2Ws.m02 = arc.points[2];
                    os2Ws.m03 = arc.points[3];
                    os2Ws.m10 = arc.points[4];
                    os2Ws.m11 = arc.points[5];
                    os2Ws.m12 = arc.points[6];
                    os2Ws.m13 = arc.points[7];
                    os2Ws.m20 = arc.startLeftWidth;
                    os2Ws.m21 = arc.startRightWidth;
                    os2Ws.m22 = arc.endLeftWidth;
                    os2Ws.m23 = arc.endRightWidth;
                    float isQuad = (arc.uvType == ArcDecalData.UVType.World) ? 1.0f : 0.0f;
                    // Packs layer, z order in whole tens and quad flag into one float; e.g. layer 2,
                    // zOrder 50, uvType World give 2 + 80 + 256 = 338.
                    os2Ws.m30 = arc.layer + (arc.zOrder / 10) * 16.0f + isQuad * 256.0f;
                    // uLeft and uRight are each clamped to [0,1] and quantized to 16 bits before
                    // packing.
                    os2Ws.m31 = PackVector2ToFloat(new Vector2(arc.uLeft, arc.uRight));
                    os2Ws.m32 = arc.vStart;
                    os2Ws.m33 = arc.vEnd;

                    Vector2 startLeftRight = new Vector2(arc.startLeftWidth, arc.startRightWidth);
                    Vector2 endLeftRight = new Vector2(arc.endLeftWidth, arc.endRightWidth);
                    // The curve is rebuilt flat at y = 0 with points[0..7] as x,z pairs, matching
                    // how GetBounds reads x and z.
                    Rect bounds = GetBounds(new Bezier(new Vector3(arc.points[0], 0, arc.points[1]), new Vector3(arc.points[2], 0, arc.points[3]), new Vector3(arc.points[4], 0, arc.points[5]), new Vector3(arc.points[6], 0, arc.points[7])), startLeftRight, endLeftRight);
                    _bounds.Add(bounds);
                    _splines.Add(os2Ws);
                }
            }
        }

        /// <summary>
        /// Samples the curve at iterations evenly spaced t values from 0 to 1 inclusive, offsets
        /// each sample to its left and right edge along the local x axis of the curve frame, and
        /// grows an XZ rectangle (Rect.y holds world z) around every edge point.
        /// </summary>
        public static Rect GetBounds(Bezier bezier, Vector2 startLeftRight, Vector2 endLeftRight, int iterations = 64)
        {
            Vector3 pt = bezier.GetPosition(0);
            Rect ret = new Rect(pt.x, pt.z, 0, 0);

            for (int i = 0; i < iterations; ++i)
            {
                // With the default 64 iterations, t steps by 1/63, so the last sample is exactly t
                // = 1.
                float t = (float)i / (float)(iterations - 1);
                // Widths are interpolated linearly in t from start to end, x for the left side and
                // y for the right.
                Vector2 dd = startLeftRight + (endLeftRight - startLeftRight) * t;
                Matrix4x4 c2w = bezier.GetTransform(t);

                pt = c2w.MultiplyPoint(new Vector3(-dd.x, 0, 0));
                ret = Encapsulate(ret, new Vector2(pt.x, pt.z));

                pt = c2w.MultiplyPoint(new Vector3(dd.y, 0, 0));
                ret = Encapsulate(ret, new Vector2(pt.x, pt.z));
            }

            return ret;
        }

        /// <summary>
        /// Clamps both components to [0,1], scales them to 0..65535, puts y in the high 16 bits and
        /// x in the low 16 bits, and returns that integer converted to float; for example (1, 0)
        /// gives 65535.
        /// </summary>
        public static float PackVector2ToFloat(Vector2 a)
        {
            int x = Mathf.RoundToInt(0xFFFF * Mathf.Clamp(a.x, 0.0f, 1.0f));
            int y = Mathf.RoundToInt(0xFFFF * Mathf.Clamp(a.y, 0.0f, 1.0f));

            int packed = (y << 16) | x;
            return packed;
        }

        /// <summary>
        /// Linear scan over all arcs; results keep the z order from Load, and the array is empty if
        /// Load has not filled the lists.
        /// </summary>
        public Matrix4x4[] GetSplinesWithinBbox(Rect boundingBox)
        {
            List<Matrix4x4> spls = new List<Matrix4x4>();
            for (int i = 0; i < _bounds.Count; i++)
            {
                if (_bounds[i].Overlaps(boundingBox))
                {
                    spls.Add(_splines[i]);
                }
            }
            return spls.ToArray();
        }

        /// <summary>
        /// Returns the smallest rectangle covering both rect1 and the point v, leaving rect1 itself
        /// untouched.
        /// </summary>
        public static Rect Encapsulate(Rect rect1, Vector2 v)
        {
            Rect rect = new Rect
            {
                xMin = (Mathf.Min(rect1.xMin, v.x)),
                xMax = (Mathf.Max(rect1.xMax, v.x)),
                yMin = (Mathf.Min(rect1.yMin, v.y)),
                yMax = (Mathf.Max(rect1.yMax, v.y))
            };
            return rect;
        }
    }
}
