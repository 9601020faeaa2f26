/*
 * Flat text description for drawing, with a position, an optional size, font settings, padding, a
 * color and an alignment. The constructor sets Helvetica with Cp1252 encoding at size 16, white
 * text, zero padding, left alignment and normal style. The background keeps the white set by
 * BaseModel.
 */
using SolmeTec.Plugins.Pdf.Models.Attributes;
using System;

namespace SolmeTec.Plugins.Pdf.Models
{
    public class TextModel : BaseModel
    {
        public TextModel()
        {
            FontName = "Helvetica";
            FontEncoding = "Cp1252"; //Unicode(semi-supported)
            FontSize = 16;
            SetFontColor(255, 255, 255);
            SetPadding(0, 0, 0, 0);
            TextAlignement = TextAlignement.ALIGN_LEFT;
            FontStyle = FontStyle.NORMAL;
        }
        public float PositionX { get; set; }
        public float PositionY { get; set; }
        /// <summary>
        /// A null width or height leaves that size unset, unlike PositionX and PositionY, which
        /// always hold a number.
        /// </summary>
        public float? Width { get; set; }
        public float? Height { get; set; }
        public string Text { get; set; }
        public string FontName { get; set; }
        public string FontEncoding { get; set; }
        public float FontSize { get; set; }
        public SpacingModel Padding { get; set; }
        public PdfColor FontColor { get; set; }
        public TextAlignement TextAlignement { get; set; }
        public FontStyle FontStyle { get; set; }
        public Tuple<float, float> Underline { get; set; }
        /// <summary>
        /// Each helper builds a new PdfColor or SpacingModel instead of changing the existing one,
        /// so an instance shared with another model stays as it was.
        /// </summary>
        public void SetFontColor(int red, int green, int blue, int? alpha = null)
        {
            FontColor = new PdfColor { Red = red, Green = green, Blue = blue, Alpha = alpha };
        }
        public void SetBackgroundColor(int red, int green, int blue, int? alpha = null)
        {
            BackgroundColor = new PdfColor { Red = red, Green = green, Blue = blue, Alpha = alpha };
        }
        public void SetPadding(float left, float top, float right, float bottom)
        {
            Padding = new SpacingModel { Left = left, Top = top, Right = right, Bottom = bottom };
        }
    }
}
