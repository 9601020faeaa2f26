/*
 * Outcome identified by ResultCode, the code that ExpNextMaintenanceDateRule entries also carry,
 * with a year formula, picture, color, Rank and two default flags.
 */
namespace dorvefen.crossplatform.core.Expertise
{
    public class ExpNextMaintenanceDateResult
    {
        public string NextYearFormula { get; set; }
        public string PictureName { get; set; }
        public string ColorCode { get; set; }
        public string ResultCode { get; set; }
        public int Rank { get; set; }
        public bool IsDefault { get; set; }
        public bool IsDefaultWithoutMaintenance { get; set; }
    }
}
