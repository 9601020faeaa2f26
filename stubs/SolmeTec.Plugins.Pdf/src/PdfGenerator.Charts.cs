// Stand-in for the SolmeTec PDF plugin's chart export (not served by any registry): the charts are drawn with OxyPlot.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using SolmeTec.Plugins.Pdf.Chart.Model;

namespace SolmeTec.Plugins.Pdf
{
    public partial class PdfGenerator
    {
        public void ExportChartPdf(PieModel chart, string filePath, int width, int height)
        {
            var model = NewPlot(chart.Title, chart.ShowTitle, chart.FontSize);
            var series = new PieSeries
            {
                InsideLabelFormat = chart.InsideLabelFormat,
                InsideLabelColor = ParseColor(chart.InsideLabelColor),
                InsideLabelPosition = chart.InsideLabelPosition,
                TextColor = ParseColor(chart.OutsideLabelColor),
                StrokeThickness = chart.ShowPiePartBorder ? 1 : 0
            };
            if (chart.OutsideLabelFormat != null)
                series.OutsideLabelFormat = chart.OutsideLabelFormat;
            foreach (var part in chart.Parts ?? new List<PiePart>())
                series.Slices.Add(new PieSlice(part.Label ?? string.Empty, part.Value) { Fill = ParseColor(part.rgbColor) });
            model.Series.Add(series);
            Export(model, filePath, width, height);
        }

        /// <summary>
        /// Horizontal bars: one bar per category for each serie, side by side.
        /// </summary>
        public void ExportChartPdf(BarModel chart, string filePath, int width, int height)
        {
            var model = NewPlot(chart.Title, chart.ShowTitle, chart.FontSize);
            var categories = new CategoryAxis { Position = AxisPosition.Left };
            categories.Labels.AddRange(chart.Categories ?? new List<string>());
            model.Axes.Add(categories);
            model.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, MinimumPadding = 0, AbsoluteMinimum = 0 });
            foreach (var serie in chart.Values ?? new List<BarSerie>())
            {
                var series = new BarSeries
                {
                    Title = serie.Label,
                    FillColor = ParseColor(serie.rgbColor),
                    LabelFormatString = serie.LabelFormatString,
                    LabelPlacement = LabelPlacement.Inside,
                    StrokeColor = OxyColors.Black,
                    StrokeThickness = chart.ShowBarBorder ? 1 : 0
                };
                series.Items.AddRange((serie.Values ?? new List<double>()).Select(v => new BarItem { Value = v }));
                model.Series.Add(series);
            }
            if (chart.Values != null && chart.Values.Any(s => !string.IsNullOrEmpty(s.Label)))
                model.Legends.Add(new Legend());
            Export(model, filePath, width, height);
        }

        private static PlotModel NewPlot(string title, bool showTitle, double? fontSize)
        {
            return new PlotModel { Title = showTitle ? title : null, DefaultFontSize = fontSize ?? 12, Background = OxyColors.White };
        }

        private static OxyColor ParseColor(string color)
        {
            return string.IsNullOrEmpty(color) ? OxyColors.Automatic : OxyColor.Parse(color);
        }

        private static void Export(PlotModel model, string filePath, int width, int height)
        {
            using (var stream = File.Create(filePath))
            {
                new PdfExporter { Width = width, Height = height }.Export(model, stream);
            }
        }
    }
}
