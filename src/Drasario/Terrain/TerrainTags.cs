/*
 * These are empty types implementing ILoggerTag, with no members.
 */
using Drasario.Common;

namespace Drasario.Terrain
{
	public class TerrainTags : ILoggerTag 
	{
		public class BigFileTags : ILoggerTag { }
		public class CollisionTerrainTags : ILoggerTag { }
		public class CookTerrainTags : ILoggerTag { }
	}
}
