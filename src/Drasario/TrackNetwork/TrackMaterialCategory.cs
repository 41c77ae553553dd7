namespace Drasario.TrackNetwork
{
    /// <summary>
    /// The track material is the first difference between track technical rules.
    /// It differenciate track bumps and wall.
    /// </summary>
    public enum TrackMaterialCategory
    {
        Obstacle, 
        Penalty,
        Road,
        RoadSide,
        Rumble,
        Wall,
        /// <summary>
        /// Not a category: it is the number of categories, for use as an array size.
        /// </summary>
        Count
    }
}
