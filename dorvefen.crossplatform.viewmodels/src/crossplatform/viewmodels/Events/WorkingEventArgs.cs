/*
 * Event data holding one read-only flag that says whether work is in progress.
 */
namespace dorvefen.crossplatform.viewmodels.Events
{
    public class WorkingEventArgs
    {
        public bool IsWorking { get; private set; }
        public WorkingEventArgs(bool isWorking)
        {
            IsWorking = isWorking;
        }
    }
}
