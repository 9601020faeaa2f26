/*
 * Rectangle element with the same border settings as BorderModel, declared as its own properties
 * rather than inherited, and with no DataMember attributes on them.
 */
using SolmeTec.Plugins.Pdf.Models.Attributes;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    public class EORectangle : EOElement
    {
        public float BorderWidth { get; set; }

        public BorderPositions BorderPositions { get; set; }

        public bool UseVariableBorders { get; set; }

        public float BorderWidthTop { get; set; }

        public float BorderWidthBottom { get; set; }

        public float BorderWidthLeft { get; set; }

        public float BorderWidthRight { get; set; }

        public PdfColor BorderColor { get; set; }


        /// <summary>
        /// The border is black, and the overall width and all four per-side widths start at 1.
        /// </summary>
        public EORectangle()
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
