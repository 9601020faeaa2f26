/*
 * Stored diagnostic row for an indexed site id, with contact details, AuditType and state codes,
 * and one image slot. The static methods return that slot's property names, SitePhotoId,
 * LocalImageName and LocalImageIsNew. They use the same id, name, flag order as Device and
 * DeviceFinding.
 */
using SQLite;
using System.Linq;

namespace dorvefen.crossplatform.core.Sites
{
    public class Diagnostic : BaseSqlItem
    {
        public int? SitePhotoId { get; set; }
        public string ContactName { get; set; }
        public string ContactPhone { get; set; }
        public string ContactEmail { get; set; }
        public string WorkorderContactName { get; set; }
        /// <summary>
        /// Maps AuditType to the ProfilType column, so raw SQL must use the column name ProfilType,
        /// not AuditType.
        /// </summary>
        [Column("ProfilType")]
        public int AuditType { get; set; }
        public int DiagnosticState { get; set; }
        [Indexed]
        public int SiteId { get; set; }

        // Attributes for local image
        public bool LocalImageIsNew { get; set; }

        public string LocalImageName { get; set; }

        public static string[] PhotoIdProperties()
        {
            return new[] { "SitePhotoId" };
        }

        public static string[] PhotoPathProperties()
        {
            return new[] { "LocalImageName" };
        }

        public static string[] PhotoIsNewProperties()
        {
            return new[] { "LocalImageIsNew" };
        }

        public static string[] SyncPhotoProperties()
        {
            return PhotoIdProperties().Concat(PhotoPathProperties()).Concat(PhotoIsNewProperties()).ToArray();
        }
    }
}
