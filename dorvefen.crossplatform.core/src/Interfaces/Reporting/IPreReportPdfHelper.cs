/*
 * Declares generating a report for a site into outFilePath in the given culture, reporting
 * success.
 */
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Reporting
{
    public interface IPreReportPdfHelper : IService
    {
        Task<bool> GenerateReleveReport(string outFilePath, string reportName, int siteId, string culture);
    }
}
