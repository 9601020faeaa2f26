/*
 * Navigation parameter for the device detail screen and its tabs: site, device and audit type, the
 * finding type for findings tabs, and the error device ids still to visit.
 */
using System.Collections.Generic;
using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.viewmodels.Devices.Parameters
{
    public class DeviceDetailParameter
    {
        
        public DeviceDetailParameter(int siteId, int deviceId, int auditType, IList<int> errorDevices = null)
        {
            SiteId = siteId;
            DeviceId = deviceId;
            AuditType = auditType;
            // A null list becomes an empty one, so receivers can copy and query it without null
            // checks.
            ErrorDevices = errorDevices ?? new List<int>();
        }
        
        /// <summary>
        /// Used only for the findings tabs.
        /// </summary>
        public ExpConstatRecType FindingType { get; set; }
        /// <summary>
        /// These four are set only by the constructor.
        /// </summary>
        public int SiteId { get; private set; }
        public int DeviceId { get; private set; }
        public int AuditType { get; private set; }
        public IList<int> ErrorDevices { get; private set; }
    }
}
