using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.GCU3.GameModes.Modules.ScrollableItemsData
{
    /// <summary>
    /// Class regrouping all the data needed to fill a scrollable list.
    /// </summary>
    public class ScrollableItemsData : IDeletable
    {
        #region Fields

        private List<ScrollableItemsDataPage> _dataPagesList = new List<ScrollableItemsDataPage>();

        #endregion

        #region Properties

        /// <summary>
        /// Readonly list of pages
        /// </summary>
        public IReadOnlyList<ScrollableItemsDataPage> DataPagesList => _dataPagesList;
        #endregion
        #region Methods

        /// <summary>
        /// Add a new page.
        /// </summary>
        public void AddPage(in ScrollableItemsDataPage dataGroup)
        {
            // Pages keep insertion order, which is the order the list shows them.
            _dataPagesList.Add(dataGroup);
        }

        /// <inheritdoc />
        public void Delete()
        {
            // Deletes every page, then drops the list; any use of this object after Delete fails
            // on the null list.
            _dataPagesList.DeleteList();
            _dataPagesList = null;
        }
        #endregion

    }
}
