namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Class used as an enum to pick up selected sequences from different shops. Can't be a real enum because we need an int and can't modify it.
    /// Note that New is not Set from mother shops
    /// </summary>
    public class BuildingSelectionMode
    {
        #region Set by Garage shop
        /// <summary>
        /// No interactions with the selection mode
        /// </summary>
        public static readonly BuildingSelectionMode None = new BuildingSelectionMode(typeof(BuildingSelectionMode).GetHashCode());
        #endregion

        /// <summary>
        /// Internal value of the selection mode. Usefull with Dictionaries for example
        /// </summary>
        public int InternalValue { get; protected set; }

        /// <summary>
        /// Default constructor of SelectionMode
        /// </summary>
        protected BuildingSelectionMode(int internalValue)
        {
            // The value is used as a dictionary key, so each mode needs a distinct value. None
            // takes the hash code of this type, so any mode defined later must not reuse that
            // number.
            InternalValue = internalValue;
        }
    }
}
