/*
 * Holds the vehicle shader keyword names CLEAR_COAT, USE_TATTOO and FLAKES as shared read-only
 * strings, so callers spell them in one place.
 */
using Drasario.Common.NodeGraph.Scriptable;
using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.GCU3.Graphics
{
    public static class GCU3VehicleShaderHelper
    {
        public static readonly string KEYWORD_CLEAR_COAT = "CLEAR_COAT";
        public static readonly string KEYWORD_USE_TATTOO = "USE_TATTOO";
        public static readonly string KEYWORD_FLAKES = "FLAKES";
    }
}
