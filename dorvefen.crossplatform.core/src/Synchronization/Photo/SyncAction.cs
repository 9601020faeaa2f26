namespace dorvefen.crossplatform.core.Synchronization.Photo
{
    public enum SyncAction
    {
        /// <summary>
        /// Values follow declaration order, from Upload at 0 to Delete at 2.
        /// </summary>
        Upload,
        Download,
        Delete,
        /// <summary>
        /// Sync the photo, then remove it from the device.
        /// </summary>
        SyncAndDelete
    }
}
