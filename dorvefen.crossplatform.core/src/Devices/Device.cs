/*
 * Stored device row with its attributes, nullable parent, photo and poste ids, a diagnostic link
 * and three image slots, plus static methods that return the image property names as strings. Each
 * slot has an id, a local file name and an is-new flag. The three base lists are parallel: index 0
 * is the local image, 1 the technical image and 2 the imminent-danger image. The names are plain
 * strings, so renaming a property does not update them.
 */
using SQLite;
using System.Linq;

namespace dorvefen.crossplatform.core.Devices
{
    public class Device : BaseSqlItem
    {
        public int? DeviceParentId { get; set; }
        public string DeviceTypeCode { get; set; }
        public string Name { get; set; }
        public int? PhotoId { get; set; }
        public int? TechnicalPhotoId { get; set; }
        public int Quantite { get; set; }
        public string Comment { get; set; }
        public string VisualStateCode { get; set; }
        public string ObsolescenceCode { get; set; }
        public string SyncDeviceId { get; set; }
        public string SyncParentDeviceId { get; set; }
        public int Ordre { get; set; }
        public bool IsImminentDanger { get; set; }
        public string ImminentDangerObservation { get; set; }
        public string ImminentDangerRisk { get; set; }
        public string ImminentDangerReco { get; set; }
        public int? ImminentDangerPhotoId { get; set; }
        public int TXRStatus { get; set; }

        //Attibutes for PosteId
        public int? PosteId { get; set; }

        //Attibutes for ProductRefCode
        public string ProductRefCode { get; set; }

        //Attibutes for NextRecommendedMaintenanceCode
        public string NextRecommendedMaintenanceCode { get; set; }

        //Attibutes for NextRecommendedMaintenanceValue
        public string NextRecommendedMaintenanceValue { get; set; }

        /// <summary>
        /// Indexed by sqlite-net, so queries that filter devices on DiagnosticId can use the index.
        /// </summary>
        [Indexed]
        public int DiagnosticId { get; set; }

        // Attributes for local image
        public bool LocalImageIsNew { get; set; }

        public string LocalImageName { get; set; }

        // Attributes for technical image
        public bool TechnicalImageIsNew { get; set; }

        public string TechnicalImageName { get; set; }

        // Attributes for imminent danger image
        public bool ImminentDangerImageIsNew { get; set; }

        public string ImminentDangerImageName { get; set; }

        /// <summary>
        /// Each call builds a new array, so callers may modify the result without affecting later
        /// calls.
        /// </summary>
        public static string[] PhotoIdProperties()
        {
            return new[] { "PhotoId", "TechnicalPhotoId", "ImminentDangerPhotoId" };
        }

        /// <summary>
        /// Same slot order as PhotoIdProperties, so an index picks the same image in both: index 1
        /// gives TechnicalPhotoId there and TechnicalImageName here.
        /// </summary>
        public static string[] PhotoPathProperties()
        {
            return new[] { "LocalImageName", "TechnicalImageName", "ImminentDangerImageName" };
        }

        public static string[] PhotoIsNewProperties()
        {
            return new[] { "LocalImageIsNew", "TechnicalImageIsNew", "ImminentDangerImageIsNew" };
        }

        /// <summary>
        /// Nine names: the three ids, then the three file names, then the three is-new flags. For
        /// example, index 3 is LocalImageName and index 8 is ImminentDangerImageIsNew.
        /// </summary>
        public static string[] SyncPhotoProperties()
        {
            return PhotoIdProperties().Concat(PhotoPathProperties()).Concat(PhotoIsNewProperties()).ToArray();
        }

        /// <summary>
        /// Per-slot grouping of id, file name and is-new flag in that order; the danger and
        /// technical variants below use the same layout.
        /// </summary>
        public static string[] LocalPhotoProperties()
        {
            return new[] { "PhotoId", "LocalImageName", "LocalImageIsNew" };
        }

        public static string[] DangerPhotoProperties()
        {
            return new[] { "ImminentDangerPhotoId", "ImminentDangerImageName", "ImminentDangerImageIsNew" };
        }

        public static string[] TechnicalPhotoProperties()
        {
            return new[] { "TechnicalPhotoId", "TechnicalImageName", "TechnicalImageIsNew" };
        }
    }
}
