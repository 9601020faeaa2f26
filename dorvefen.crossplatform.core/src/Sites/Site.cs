/*
 * Stored site row with customer, names, address, GPS text, a report attachment and local PDF file
 * name, an upload flag, a lock, a status, an optional sync id and a country id.
 */
using SQLite;

namespace dorvefen.crossplatform.core.Sites
{
    public class Site : BaseSqlItem
    {
        public int CustomerId { get; set; }
        public string Name { get; set; }
        public string TemporaryCode { get; set; }
        public string SEAccountId { get; set; }
        public int? PdfReportAttachementId { get; set; }
        public string LocalPdfFileName { get; set; }
        public string AccountName { get; set; }
        public string AccountShortName { get; set; }
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        /// <summary>
        /// StateProvince and CountryFree are virtual, so derived types may override how they are
        /// read or written.
        /// </summary>
        public virtual string StateProvince { get; set; }
        public virtual string CountryFree { get; set; }
        public string GPS { get; set; }
        public bool AlreadyUploaded { get; set; }
        public bool IsLocked { get; set; }
        public int SiteStatus { get; set; }
        public int? SyncSiteId { get; set; }
        public int CountryId { get; set; }
    }
}
