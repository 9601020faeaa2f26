/*
 * Navigation parameter for the maintenance detail screen, holding device, maintenance code,
 * mandatory flag and audit type.
 */
namespace dorvefen.crossplatform.viewmodels.Devices.Parameters
{
    public struct MaintenanceParameter
    {
        /// <summary>
        /// Chains to the full constructor with a null code and not mandatory; MaintenancesViewModel
        /// uses it to add a maintenance.
        /// </summary>
        public MaintenanceParameter(int deviceId, int auditType) : this(deviceId, null, false, auditType)
        {
        }
        public MaintenanceParameter(int deviceId, string maintenanceCode, bool isMandatory, int auditType)
        {
            DeviceId = deviceId;
            MaintenanceCode = maintenanceCode;
            IsMandatory = isMandatory;
            AuditType = auditType;
        }

        internal int DeviceId { get; set; }
        internal string MaintenanceCode { get; set; }
        internal bool IsMandatory { get; set; }
        internal int AuditType { get; private set; }
    }
}
