/*
 * Holds border settings for a drawn shape: one overall width, four per-side widths, a
 * UseVariableBorders flag, the BorderPositions value and a color. A new instance has black borders
 * with every width at 1.
 */
namespace SolmeTec.Plugins.Pdf.Models.Attributes
{
    public class BorderModel
    {
        public BorderPositions BorderPositions { get; set; }

        public float BorderWidth { get; set; }

        public bool UseVariableBorders { get; set; }

        public float BorderWidthLeft { get; set; }
        public float BorderWidthRight { get; set; }
        public float BorderWidthTop { get; set; }
        public float BorderWidthBottom { get; set; }

        public PdfColor BorderColor { get; set; }

        public BorderModel()
        {
            BorderColor = new PdfColor { Red = 0, Green = 0, Blue = 0 };
            BorderWidth = 1f;
            BorderWidthTop = 1f;
            BorderWidthRight = 1f;
            BorderWidthBottom = 1f;
            BorderWidthLeft = 1f;
        }
    }
}
