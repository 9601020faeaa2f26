/*
 * Color given as red, green and blue integers, with an alpha that stays null unless it is set.
 */
using SolmeTec.Plugins.Pdf.Models.Attributes;

namespace SolmeTec.Plugins.Pdf.Models
{
    public class PdfColor
    {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int? Alpha { get; set; }
    }
}
