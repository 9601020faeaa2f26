/*
 * BorderModel settings plus the X and Y coordinates of a left point and a right point for the
 * rectangle.
 */
using SolmeTec.Plugins.Pdf.Models.Attributes;

namespace SolmeTec.Plugins.Pdf.Models
{
    public class RectangleModel : BorderModel
    {
        public float PositionLeftX { get; set; }
        public float PositionLeftY { get; set; }
        public float PositionRightX { get; set; }
        public float PositionRightY { get; set; }
    }
}
