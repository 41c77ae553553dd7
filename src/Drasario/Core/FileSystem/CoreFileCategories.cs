/*
 * Holds the two built-in file category names and a list of both, None first, then LogFile.
 */
using System.Collections.Generic;

namespace Drasario.Core.FileSystem
{
    public static class CoreFileCategories
    {
        public const string None = "None";
        public const string LogFile = "LogFile";

		public static readonly List<string> CATEGORIES = new List<string>
        {
            None,
            LogFile
        };
    }
}
