using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.GCU3.GameModes.Modules.ScrollableItemsData
{
    /// <summary>
    /// Class to regroup elements and their static data.
    /// </summary>
    public class ScrollableItemsDataPage : IDeletable
    {
        #region Fields

        private List<IDataElement> _elementsList = new List<IDataElement>();

        private IPageData _pageData;

        #endregion

        #region Properties

        /// <summary>
        /// Readonly list
        /// </summary>
        public IReadOnlyList<IDataElement> ElementsList => _elementsList;
        
        public IPageData PageData => _pageData;

        #endregion

        #region Lifetime

        public ScrollableItemsDataPage()
        {
            // A page without page data; PageData stays null.
            _pageData = null;
        }
        public ScrollableItemsDataPage(in IPageData pageData)
        {
            _pageData = pageData;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Add an element to the list.
        /// </summary>
        public void AddElement(in IDataElement element)
        {
            _elementsList.Add(element);
        }
        
        /// <summary>
        /// Add an element range to the list.
        /// </summary>
        public void AddElementRange(in IReadOnlyList<IDataElement> elements)
        {
            // Appends in the given order; elements are kept by reference, not copied.
            _elementsList.AddRange(elements);
        }

        /// <inheritdoc/>
        public void Delete()
        {
            // Deletes each element but not the page data, and leaves the list null so the page
            // cannot be reused.
            _elementsList.DeleteList();
            _elementsList = null;
        }

        #endregion
    }
}
