/*
 * Holds one recommendation noted on a device. It can be built empty, from all its fields, or as a
 * hand-entered maintenance recommendation. The last form chains to the full constructor with no
 * photo and no recommendation code.
 */
namespace dorvefen.crossplatform.core.Devices
{
    /// <summary>
    /// A recommendation noted on a device, from the expertise (RecommandationCode) or entered by
    /// hand (CustomKey).
    /// </summary>
    public class DeviceRecommandation : BaseDeviceFinding
    {
        /// <summary>
        /// Leaves every property at its default.
        /// </summary>
        public DeviceRecommandation()
        {
        }

        public DeviceRecommandation(int deviceId, int? photoId, string recommandationCode, string customKey, string customValue, int recommandationType, bool isChecked)
        {
            // DeviceId, CustomKey, CustomValue and Checked are not declared here; they come from
            // BaseDeviceFinding.
            DeviceId = deviceId;
            PhotoId = photoId;
            RecommandationCode = recommandationCode;
            CustomKey = customKey;
            CustomValue = customValue;
            RecommandationType = recommandationType;
            Checked = isChecked;
        }

        /// <summary>
        /// A hand-entered recommendation of a maintenance.
        /// </summary>
        public DeviceRecommandation(int deviceId, string customKey, string maintenanceCode, string customValue, int recommandationType, bool isChecked)
            : this(deviceId, null, null, customKey, customValue, recommandationType, isChecked)
        {
            // Set after the chained constructor, which takes no maintenance code; PhotoId and
            // RecommandationCode stay null.
            MaintenanceCode = maintenanceCode;
        }

        public string RecommandationCode { get; set; }
        public int? PhotoId { get; set; }
        public int RecommandationType { get; set; }
        public string MaintenanceCode { get; set; }
    }
}
