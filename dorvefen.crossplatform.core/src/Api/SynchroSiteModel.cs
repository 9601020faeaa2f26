namespace dorvefen.crossplatform.core.Api
{
    /// <summary>
    /// A site the server offers for synchronisation; SyncSiteStatus holds a SyncSiteStatus value.
    /// </summary>
    public class SynchroSiteModel
    {
        public int Id { get; set; }
        public string SiteName { get; set; }
        public int SyncSiteStatus { get; set; }
    }

    /// <summary>
    /// Zero is no status yet.
    /// </summary>
    public enum SyncSiteStatus
    {
        Downloaded = 1,
        Uploaded = 2,
        ForDeletion = 3
    }
}
