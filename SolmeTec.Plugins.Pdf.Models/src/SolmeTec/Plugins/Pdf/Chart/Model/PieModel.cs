/*
 * Input for a pie chart: a title, an optional font size and parts, where each part is a labelled
 * value with a color string. It also holds format and color settings for labels inside and outside
 * the slices. Both label colors start as "#000000" and the inside label position starts at 0.5.
 */
using System.Collections.Generic;

namespace SolmeTec.Plugins.Pdf.Chart.Model
{
    public class PieModel
    {
        public string Title { get; set; }
        public bool ShowTitle { get; set; }
        public IList<PiePart> Parts { get; set; }
        public double? FontSize { get; set; }

        public string OutsideLabelFormat { get; set; }
        public string InsideLabelFormat { get; set; } = "";
        public string InsideLabelColor { get; set; } = "#000000";

        public double InsideLabelPosition { get; set; } = 0.5;

        public string OutsideLabelColor { get; set; } = "#000000";
        public bool ShowPiePartBorder { get; set; }
    }

    public class PiePart
    {
        public string Label { get; set; }
        public double Value { get; set; }
        public string rgbColor { get; set; }
    }
}
