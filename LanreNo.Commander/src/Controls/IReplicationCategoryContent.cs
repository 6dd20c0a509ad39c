namespace LanreNo.Commander.Controls
{
    /// <summary>
    /// A part of a machine's replication status (<see cref="GuestStatusPart"/>): a category page
    /// that knows the status part holding it.
    /// </summary>
    internal interface IReplicationCategoryContent : ICategoryContent
    {
        /// <summary>
        /// The status part that shows this part.
        /// </summary>
        GuestStatusPart Owner { get; set; }
    }
}
