/*
 * Loads a tab-separated table of placeholder strings from a Resources text asset into a dictionary
 * keyed by each row's UniqueId. Lookups return the placeholder text wrapped in square brackets.
 * The first line carries the format version in its second tab field. Version 1 data starts on the
 * next line, and later versions skip one more line. Version 3 rows list context before identifier,
 * so their columns are remapped into the current order. Load runs on OnEnable and on Reload, and
 * each run discards what was loaded before.
 */
using Drasario.Common;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasario.Core.Localization
{
    public class PlaceholderLocalizationStringsDatabase : TrueSingleton<PlaceholderLocalizationStringsDatabase>
    {
        private const int CURRENT_VERSION = 4;
        /// <summary>
        /// The extension is stripped before loading because Resources.Load takes asset names
        /// without one.
        /// </summary>
        private const string DATABASE_FILENAME = "PlaceholderLocalizationStringsDatabase.txt";
        private Dictionary<string, PlaceholderLocalizationString> _strings = new Dictionary<string, PlaceholderLocalizationString>();

        #region COLUMNS_DEFINITION
        /// <summary>
        /// Short describes the content of one column
        /// </summary>
        public enum Columns
        {
            Identifier = 0,
            Context = 1,
            Description = 2,
            PlaceholderText = 3,
        }
        /// <summary>
        /// Position is the column in a version 3 row and the value is the column it maps to: field
        /// 0 goes to Context and field 1 to Identifier, while the last two keep their places.
        /// </summary>
        private static readonly int[] COLUMN_MAPPING_V3_TO_V4 = new int[]
        {
            (int)Columns.Context,
            (int)Columns.Identifier,
            (int)Columns.Description,
            (int)Columns.PlaceholderText,
        };
        #endregion

        #region INITIALIZATION
        public void Reload()
        {
            Load();
        }
        #endregion

        #region PULIC_INTERFACES
        /// <summary>
        /// The uid is a row's UniqueId, that is context, underscore, identifier.
        /// </summary>
        public bool Contains(string uid)
        {
            return FindEntry(uid) != null;
        }

        /// <summary>
        /// Returns the content of the [uid(language)] cell if it exists, else string.Empty.
        /// </summary>
        /// <param name="uid">Unique identifier of the string</param>
        public string GetString(string uid)
        {
            PlaceholderLocalizationString str = FindEntry(uid);

            if (str == null)
            {
                return string.Empty;
            }

            // Placeholder text "Play" comes back as "[Play]"; a found entry always has at least
            // the two brackets, even if its text is empty.
            return "[" + str.PlaceholderText + "]";
        }

        public bool TryGetString(string uid, out string value)
        {
            value = GetString(uid);
            // Delegates to GetString, so an unknown uid yields its empty result and a found entry
            // yields the bracketed text.
            return !value.IsNullOrWhiteSpace();
        }

        /// <summary>
        /// Generates a list of all existing contexts in the database
        /// </summary>
        public List<string> GenerateContexts()
        {
            List<string> outGeneratedContexts = new List<string>();

            foreach (var s in _strings)
            {
                PlaceholderLocalizationString locString = s.Value;

                // Duplicates are filtered with a linear search, and contexts keep the order in
                // which the dictionary first yields them.
                if (!outGeneratedContexts.Contains(locString.Context))
                {
                    outGeneratedContexts.Add(locString.Context);
                }
            }

            return outGeneratedContexts;
        }

        public List<string> GenerateUniqueIds()
        {
            List<string> outGeneratedIds = new List<string>();

            foreach (var s in _strings)
            {
                PlaceholderLocalizationString locString = s.Value;
                outGeneratedIds.Add(locString.UniqueId);
            }

            return outGeneratedIds;
        }
        #endregion

        #region MONOBEHAVIOUR

        protected override void OnEnable()
        {
            base.OnEnable();
            // Loading on every enable refreshes the table from the asset each time the singleton
            // is re-enabled.
            Load();
        }
        #endregion

        #region NON_PUBLIC_INTERFACES
        private PlaceholderLocalizationString FindEntry(string uid)
        {
            PlaceholderLocalizationString outPLS = null;

            // A null uid makes Dictionary.TryGetValue throw ArgumentNullException rather than
            // return null.
            if (_strings.TryGetValue(uid, out outPLS))
            {
                return outPLS;
            }

            return null;
        }

        private void Load()
        {
            // Clearing happens before the asset check, so a missing asset leaves the database
            // empty rather than holding stale rows.
            _strings.Clear();

            string databaseFilenameWithoutExtension = Path.GetFileNameWithoutExtension(DATABASE_FILENAME);
            var textAsset = Resources.Load(databaseFilenameWithoutExtension, typeof(TextAsset)) as TextAsset;

            if (textAsset == null)
            {
                Drasario.Common.Logger.LogWarning(this.GetType().Name, "No database was found in the Resources folder.");
                return;
            }

            // All three line-ending styles are accepted. Blank lines are removed before indexing,
            // so they never count toward the header lines skipped below.
            var lines = textAsset.text.Split(new[] { "\r\n", "\r", "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            // This is 4 here; every data row needs at least that many tab fields, or fields[c]
            // throws IndexOutOfRangeException.
            int columnMaxNumber = System.Enum.GetValues(typeof(Columns)).Length;

            //Version number check
            var versionLine = lines[0];
            // Any value below 1, including the -1 returned when the field doesn't parse, aborts
            // the load with nothing read.
            int dbVersion = ExtractVersion(versionLine);
            if (dbVersion < 1)
            {
                Drasario.Common.Logger.LogError(this.GetType().Name, "No version found in the database, load aborted.");
                return;
            }

            int firstLineToRead = (dbVersion == 1) ? 1 : 2;

            for (int i = firstLineToRead; i < lines.Length; ++i)
            {
                string[] fields = lines[i].Split('\t');

                PlaceholderLocalizationString placeholderLocalizationString = new PlaceholderLocalizationString();

                for (int c = 0; c < columnMaxNumber; ++c)
                {
                    if (dbVersion == 3)
                    {
                        int mappedIndex = COLUMN_MAPPING_V3_TO_V4[c];
                        placeholderLocalizationString.SetColumn((Columns)mappedIndex, fields[c]);
                    }
                    else
                    {
                        // Every version other than 3 is read with its columns in enum order.
                        placeholderLocalizationString.SetColumn((Columns)c, fields[c]);
                    }
                }

                // Dictionary.Add throws ArgumentException on a repeated UniqueId, which ends the
                // load with only the earlier rows kept.
                _strings.Add(placeholderLocalizationString.UniqueId, placeholderLocalizationString);
            }
        }

        private int ExtractVersion(string versionLine)
        {
            int outVersion;
            var fields = versionLine.Split('\t');
            // The version must be the second tab-separated field of the first line; a line with no
            // tab makes fields[1] throw.
            if (int.TryParse(fields[1], out outVersion))
            {
                return outVersion;
            }

            return -1;
        }
        #endregion
    }
}
