/*
 * Device-linked row stored in the DeviceConstat table. It holds a code, a type, a comment and one
 * image slot made of an id, a local file name and an is-new flag. The static methods return each
 * of those property names in its own one-element array. SyncPhotoProperties joins them in id,
 * name, flag order, the same layout Device uses for each of its slots.
 */
using System.Linq;
using SQLite;

namespace dorvefen.crossplatform.core.Devices
{
    [Table("DeviceConstat")]
    public class DeviceFinding : BaseDeviceFinding
    {
        /// <summary>
        /// sqlite-net's generic queries require a parameterless constructor to create rows.
        /// </summary>
        public DeviceFinding()
        {

        }

        /// <summary>
        /// Sets every column except Id, which the database assigns, and the two local-image fields,
        /// which keep their defaults; selected goes into Checked.
        /// </summary>
        public DeviceFinding(int deviceId, int? photoId, bool selected, string constatCode, string customKey, string customValue, int constatType, string comment)
        {
            DeviceId = deviceId;
            PhotoId = photoId;
            Checked = selected;
            ConstatCode = constatCode;
            CustomKey = customKey;
            CustomValue = customValue;
            ConstatType = constatType;
            Comment = comment;
        }

        public string ConstatCode { get; set; }
        public int? PhotoId { get; set; }
        public int ConstatType { get; set; }
        public string Comment { get; set; }

        // Attributes for local image
        public bool LocalImageIsNew { get; set; }

        public string LocalImageName { get; set; }

        public static string[] PhotoIdProperties()
        {
            return new[] { "PhotoId" };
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
