namespace RalsaRo.Geometry2D
{
    /// <summary>
    /// Vertex classification for the y-monotone partition of Mesher2DHole
    /// </summary>
    public enum VertexType
    {
        /// <summary>
        /// Default value of the enum, so an unclassified vertex reads as UNDEFINED.
        /// </summary>
        UNDEFINED,
        REGULAR_VERTEX,
        START_VERTEX,
        END_VERTEX,
        SPLIT_VERTEX,
        MERGE_VERTEX
    }
}
