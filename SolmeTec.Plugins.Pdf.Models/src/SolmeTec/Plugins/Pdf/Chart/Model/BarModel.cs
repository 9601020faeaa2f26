/*
 * Input for a bar chart: a title and a flag to show it, category names, an optional font size, and
 * series. Each series has a label, its values, a color string and a format string that starts as
 * "{0}".
 */
using System.Collections.Generic;

namespace SolmeTec.Plugins.Pdf.Chart.Model
{
    public class BarModel
    {
        public string Title { get; set; }
        public bool ShowTitle { get; set; }
        public IList<string> Categories { get; set; }
        public double? FontSize { get; set; }

        public IList<BarSerie> Values { get; set; }

        public bool ShowBarBorder { get; set; }
    }

    public class BarSerie
    {
        public string Label { get; set; }
        public string LabelFormatString { get; set; } = "{0}";

        public IList<double> Values { get; set; }

        public string rgbColor { get; set; }
    }

}
