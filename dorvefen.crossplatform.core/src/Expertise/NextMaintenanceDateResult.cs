/*
 * Extends ExpNextMaintenanceDateResult with a MaintenanceCode and a ResultValue string.
 */
using dorvefen.crossplatform.core.Expertise;

namespace dorvefen.crossplatform.core.Expertise
{
    public class NextMaintenanceDateResult : ExpNextMaintenanceDateResult
    {

        public string MaintenanceCode { get; set; }
        public string ResultValue { get; set; }

        public NextMaintenanceDateResult()
        {
        }

        /// <summary>
        /// Copies all seven inherited fields from baseObject; MaintenanceCode and ResultValue stay
        /// null. Passing a null baseObject throws NullReferenceException on the first read.
        /// </summary>
        public NextMaintenanceDateResult(ExpNextMaintenanceDateResult baseObject)
        {
            ColorCode = baseObject.ColorCode;
            IsDefault = baseObject.IsDefault;
            IsDefaultWithoutMaintenance= baseObject.IsDefaultWithoutMaintenance;
            NextYearFormula= baseObject.NextYearFormula;
            PictureName=baseObject.PictureName;
            Rank=baseObject.Rank;
            ResultCode=baseObject.ResultCode;
        }
    }
}
