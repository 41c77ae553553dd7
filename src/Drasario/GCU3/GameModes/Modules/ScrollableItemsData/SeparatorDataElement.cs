using System;

namespace Drasario.GCU3.GameModes.Modules.ScrollableItemsData
{
    /// <summary>
    /// Element data for separator element.
    /// </summary>
    public sealed class SeparatorDataElement : IDataElement
    {
        #region Fields

        /// <summary>
        /// string that is the localized key.
        /// </summary>
        private string _localizedKey = String.Empty;

        /// <summary>
        /// Tall separators are used for section headers in the free-play race list.
        /// </summary>
        private bool _isTall = false;

        #endregion

        #region Properties

        /// <summary>
        /// Readonly property for <see cref="_localizedKey"/>.
        /// </summary>
        public string LocalizedKey => _localizedKey;
        
        public bool IsTall => _isTall;

        #endregion

        #region Lifetime

        /// <summary>
        /// Constructor for separator element data.
        /// </summary>
        public SeparatorDataElement()
        {
            // An empty key means the separator shows no localized text.
            _localizedKey = String.Empty;
        }
        
        /// <summary>
        /// Constructor for separator element data.
        /// </summary>
        /// <param name="localizedKey">String to init <see cref="LocalizedKey"/> with.</param>
        public SeparatorDataElement(in string localizedKey, in bool isTall = false)
        {
            // The key is stored as given; null is not replaced with an empty string here.
            _localizedKey = localizedKey;
            _isTall = isTall;
        }

        #endregion
        
        #region IDataElement

        /// <inheritdoc />
        public override void Delete()
        {
        }
        #endregion
    }
}
