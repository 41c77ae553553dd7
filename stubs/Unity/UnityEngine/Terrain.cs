// Stand-in for the Unity engine (UnityEngine.Terrain): not the engine; a component that holds its TerrainData
// and draws nothing.
namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }
}
