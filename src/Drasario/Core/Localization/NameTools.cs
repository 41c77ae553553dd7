/*
 * Hands out random names taken from the current localization's strings whose keys begin with
 * "NAMES", loading them on first use. Picks go through a shuffle bag of indices, so each name is
 * returned once before any name repeats, and the bag is refilled when it runs out. If the catalog
 * or current localization is missing, the error is logged and the names stay null, so
 * GetRandomName returns an empty string and the load is tried again on the next access.
 */
namespace Drasario.Core.Localization
{
    using Drasario.Common;
    using Drasario.Core.FileSystem;
    using System.Collections.Generic;
    using UnityEngine;

    public static class NameTools
    {
        private static string[] _names = null;
        public static string[] Names
        {
            get
            {
                // A null array means either never loaded or the last load failed, so the load is
                // retried on every access until it succeeds.
                if (_names == null)
                {
                    LoadNames();
                }

                return _names;
            }
        }

        private static List<int> _shuffleBag = new List<int>();
        private static readonly string NAME_CONTEXT = "NAMES";

        public static string GetRandomName()
        {
            // Guards NextRandomIndex, which would otherwise read from an empty bag.
            if (Names == null || Names.Length == 0)
            {
                return string.Empty;
            }

            return Names[NextRandomIndex];
        }

        private static void FillShuffleBag()
        {
            if (_names != null)
            {
                _shuffleBag.Clear();

                for (int i = 0; i < _names.Length; i++)
                {
                    _shuffleBag.Add(i);
                }
            }
        }

        private static int NextRandomIndex
        {
            get
            {
                if (_shuffleBag.Count == 0)
                {
                    FillShuffleBag();
                }

                // The int overload of Random.Range excludes its upper bound, so randomIndex is
                // always a valid bag slot. With bag [0, 1, 2] and a roll of 1, name index 1 is
                // returned and the bag becomes [0, 2].
                int randomIndex = Random.Range(0, _shuffleBag.Count);
                int names_i = _shuffleBag[randomIndex];
                _shuffleBag.RemoveAt(randomIndex);
                return names_i;
            }
        }

        private static void LoadNames()
        {
            LocalizationCatalog catalog = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>();
            if (catalog == null)
            {
                Drasario.Common.Logger.LogError(typeof(NameTools).Name, "No catalog found in language manager");
                _names = null;
                return;
            }

            Localization currentLSRegion = catalog.CurrentLocalization;
            if (currentLSRegion == null)
            {
                Drasario.Common.Logger.LogError(typeof(NameTools).Name, "Current localization is null (language = " + catalog.SelectedLanguageCode + ")");
                _names = null;
                return;
            }

            List<string> allNames = new List<string>();
            foreach (KeyValuePair<string, string> pair in currentLSRegion.Strings)
            {
                // Any key that begins with the prefix is taken, and the names are collected in the
                // dictionary's enumeration order.
                if (pair.Key.StartsWith(NAME_CONTEXT))
                {
                    allNames.Add(currentLSRegion.Strings[pair.Key]);
                }
            }

            _names = allNames.ToArray();
        }
    }
}
