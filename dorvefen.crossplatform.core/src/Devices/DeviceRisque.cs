/*
 * Holds one risk row for a device. The maintenance constructor chains to the full one with no
 * photo, no risk code and PersonalRisk false, then sets MaintenanceCode, which the full
 * constructor leaves null.
 */
namespace dorvefen.crossplatform.core.Devices
{
    /// <summary>
    /// A risk noted on a device, from the expertise (RisqueCode) or entered by hand (CustomKey).
    /// </summary>
    public class DeviceRisque : BaseDeviceFinding
    {
        public DeviceRisque()
        {
        }

        public DeviceRisque(int deviceId, int? photoId, string risqueCode, string customKey, string customValue, int risqueType, bool isChecked, bool personalRisk)
        {
            DeviceId = deviceId;
            PhotoId = photoId;
            RisqueCode = risqueCode;
            CustomKey = customKey;
            CustomValue = customValue;
            RisqueType = risqueType;
            // Checked, from the base class, decides whether DeviceRisksService.GetByDeviceIds
            // keeps the row when limitToChecked is set.
            Checked = isChecked;
            PersonalRisk = personalRisk;
        }

        /// <summary>
        /// A hand-entered risk of a maintenance.
        /// </summary>
        public DeviceRisque(int deviceId, string customKey, string maintenanceCode, string customValue, int risqueType, bool isChecked)
            : this(deviceId, null, null, customKey, customValue, risqueType, isChecked, false)
        {
            // Set after the chained constructor has run, because that constructor takes no
            // maintenance code.
            MaintenanceCode = maintenanceCode;
        }

        public string RisqueCode { get; set; }
        public int? PhotoId { get; set; }
        /// <summary>
        /// Holds an ExpConstatRecType value as an int; GetByDeviceAsync filters on it.
        /// </summary>
        public int RisqueType { get; set; }
        public bool PersonalRisk { get; set; }
        public string MaintenanceCode { get; set; }
    }
}
