namespace dorvefen.crossplatform.core.Synchronization
{
    public enum SyncPriority
    {
        /// <summary>
        /// Numeric order matches priority: Low 0, Medium 1, High 2.
        /// </summary>
        Low,
        Medium,
        High
    }
}
