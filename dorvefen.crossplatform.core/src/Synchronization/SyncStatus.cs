/*
 * Two sync states with implicit values: Waiting 0, Running 1.
 */
namespace dorvefen.crossplatform.core.Synchronization
{
    public enum SyncStatus
    {
        Waiting,
        Running
    }
}
