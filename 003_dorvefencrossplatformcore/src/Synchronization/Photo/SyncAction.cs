namespace dorvefen.crossplatform.core.Synchronization.Photo
{
    public enum SyncAction
    {
        /// <summary>
        /// Values follow declaration order, from Upload at 0 to Delete at 2.
        /// </summary>
        Upload,
        Download,
        Delete
    }
}
