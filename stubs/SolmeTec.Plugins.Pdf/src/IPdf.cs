// Stand-in for the SolmeTec PDF plugin's IPdf interface (not served by any registry): the two calls 005 makes.
using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Chart.Model;
using SolmeTec.Plugins.Pdf.Models.Elements;

namespace SolmeTec.Plugins.Pdf
{
    public interface IPdf
    {
        /// <summary>
        /// Writes the PDF of the template filled with the context at outFilePath. The flag (always true
        /// from 005) has no known meaning and is not used.
        /// </summary>
        void GeneratePDFReport(string outFilePath, EODoc template, ContextModel context, bool flag);

        /// <summary>
        /// Writes a one-page PDF of the pie chart, width x height points.
        /// </summary>
        void ExportChartPdf(PieModel chart, string filePath, int width, int height);

        /// <summary>
        /// Writes a one-page PDF of the bar chart, width x height points.
        /// </summary>
        void ExportChartPdf(BarModel chart, string filePath, int width, int height);
    }
}
