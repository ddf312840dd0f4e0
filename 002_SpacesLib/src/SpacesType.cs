namespace SpacesLib
{
    /// <summary>
    /// SpaceList Collection to Return to user
    /// </summary>
    public enum SpacesType
    {
        /// <summary>
        /// All Spaces Created by User and Owned I
        /// </summary>
        All,
        /// <summary>
        /// Just Spaces I Created
        /// </summary>
        Created,
        /// <summary>
        /// Share to Me From Others
        /// </summary>
        SharedWith
    }
}
