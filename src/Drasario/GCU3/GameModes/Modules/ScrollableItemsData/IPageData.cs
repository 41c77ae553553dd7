using Drasario.Common;

namespace Drasario.GCU3.GameModes.Modules.ScrollableItemsData
{
    /// <summary>
    /// Page data of a scrollable list, used to fill pages with data to display. <br/>
    /// </summary>
    public abstract class IPageData : IDeletable
    {
        /// <summary>
        /// Called when the element is deleted.
        /// </summary>
        public abstract void Delete();
    }
}
