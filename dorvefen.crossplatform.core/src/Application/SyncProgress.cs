namespace dorvefen.crossplatform.core.Application
{
    /// <summary>
    /// Progress of a synchronisation: a label key and, when known, a percentage.
    /// </summary>
    public class SyncProgress
    {
        public string Code { get; set; }
        public int? Percent { get; set; }
    }
}
