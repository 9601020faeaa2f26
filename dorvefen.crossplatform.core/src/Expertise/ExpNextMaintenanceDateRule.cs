/*
 * Rule holding a formula, a visual status code, a maintenance code and a maintenance status code,
 * plus the ResultCode that names an ExpNextMaintenanceDateResult.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpNextMaintenanceDateRule
    {
        public string Formula { get; set; }
        public string VisualStatusCode { get; set; }
        public string MaintenanceCode { get; set; }
        public string MaintenanceStatusCode { get; set; }
        public string ResultCode { get; set; }
    }
}
