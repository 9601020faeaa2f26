/*
 * Base for drawable models; every instance starts with a white background (255, 255, 255).
 */
namespace SolmeTec.Plugins.Pdf.Models
{
    public class BaseModel
    {
        public PdfColor BackgroundColor { get; set; }
        public BaseModel()
        {
            BackgroundColor = new PdfColor { Red = 255, Green = 255, Blue = 255 };
        }
    }
}
