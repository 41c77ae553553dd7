/*
 * One row of the placeholder strings table, holding an identifier, context, description and
 * placeholder text, plus a unique id built from context and identifier. GetColumn and SetColumn
 * read and write the fields by column so a loader can fill a row field by field. Only changing
 * Identifier or Context rebuilds the id.
 */
namespace Drasario.Core.Localization
{
    using UnityEngine;

    public class PlaceholderLocalizationString
    {
        public string Identifier => _identifier;
        public string Context => _context;
        public string Description => _description;
        public string PlaceholderText => _placeholderText;
        public string UniqueId => _uniqueId;
        private string _identifier = string.Empty;
        private string _context = string.Empty;
        private string _description = string.Empty;
        private string _placeholderText = string.Empty;
        private string _uniqueId = string.Empty;

        /// <summary>
        /// Leaves every field empty; UniqueId stays empty until Identifier or Context is set
        /// through SetColumn.
        /// </summary>
        public PlaceholderLocalizationString()
        {
        }

        public PlaceholderLocalizationString(string identifier, string context, string description, string placeholderText)
        {
            _identifier = identifier;
            _context = context;
            _description = description;
            _placeholderText = placeholderText;
            GenerateUniqueId();
        }

        public string GetColumn(PlaceholderLocalizationStringsDatabase.Columns column)
        {
            switch (column)
            {
                case PlaceholderLocalizationStringsDatabase.Columns.Identifier:
                    return _identifier;

                case PlaceholderLocalizationStringsDatabase.Columns.Context:
                    return _context;

                case PlaceholderLocalizationStringsDatabase.Columns.Description:
                    return _description;

                case PlaceholderLocalizationStringsDatabase.Columns.PlaceholderText:
                    return _placeholderText;

                default:
                    // Any column value beyond the four defined ones throws
                    // NotImplementedException, in both GetColumn and SetColumn.
                    throw new System.NotImplementedException();
            }
        }

        public void SetColumn(PlaceholderLocalizationStringsDatabase.Columns column, string value)
        {
            switch (column)
            {
                case PlaceholderLocalizationStringsDatabase.Columns.Identifier:
                    _identifier = value;
                    // Identifier and Context are the two parts of the id, so changing either must
                    // rebuild it; Description and PlaceholderText don't affect it.
                    GenerateUniqueId();
                    break;

                case PlaceholderLocalizationStringsDatabase.Columns.Context:
                    _context = value;
                    GenerateUniqueId();
                    break;

                case PlaceholderLocalizationStringsDatabase.Columns.Description:
                    _description = value;
                    break;

                case PlaceholderLocalizationStringsDatabase.Columns.PlaceholderText:
                    _placeholderText = value;
                    break;

                default:
                    throw new System.NotImplementedException();
            }
        }

        private void GenerateUniqueId()
        {
            // For example, context "UI" and identifier "OK" give the id "UI_OK", which is the
            // dictionary key the database uses.
            _uniqueId = string.Format("{0}_{1}", _context, _identifier);
        }
    }
}
