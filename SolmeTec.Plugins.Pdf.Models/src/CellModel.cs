/*
 * Describes one table cell to be drawn: any content object, its height, alignments, spans,
 * leading, wrapping and padding options, and the border settings it inherits from BorderModel.
 */
using SolmeTec.Plugins.Pdf.Models.Attributes;

namespace SolmeTec.Plugins.Pdf.Models
{
    public class CellModel : BorderModel
    {
        public object content { get; set; }
        public float Height { get; set; }
        public TextAlignement HorizontalAlignment { get; set; }
        public TextAlignement VerticalAlignment { get; set; }
        public int ColSpan { get; set; }
        public int RowSpan { get; set; }
        public float Leading { get; set; }
        public bool UseAscender { get; set; }
        public bool UseDescender { get; set; }
        public bool UseBorderPadding { get; set; }
        public bool NoWrap { get; set; }
        public SpacingModel padding { get; set; }
        public ImportedPdfModel pdfModel { get; set; }
        /// <summary>
        /// Spans start at 1 so a new cell covers one column and one row. BorderWidth is set to 1
        /// again here, the same value the base constructor has already set.
        /// </summary>
        public CellModel()
        {
            ColSpan = 1;
            RowSpan = 1;
            BorderWidth = 1f;
        }
    }
}
