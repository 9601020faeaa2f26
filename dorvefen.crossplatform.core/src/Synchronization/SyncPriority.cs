namespace dorvefen.crossplatform.core.Synchronization
{
    public enum SyncPriority
    {
        /// <summary>
        /// Numeric order matches priority: None -1, Low 0, Medium 1, High 2.
        /// </summary>
        None = -1,
        Low,
        Medium,
        High
    }
}
