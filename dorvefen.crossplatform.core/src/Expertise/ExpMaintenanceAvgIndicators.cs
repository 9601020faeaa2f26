/*
 * Associates an integer MaintenanceAvg value with a color string.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpMaintenanceAvgIndicators
    {
        public int MaintenanceAvg { get; set; }
        public string Color { get; set; }
    }
}
