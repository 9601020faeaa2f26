/*
 * Page element whose only addition is a white starting background (255, 255, 255).
 */
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EOPage : EOElement
    {
        public EOPage()
        {
            BackgroundColor = new PdfColor { Red = 255, Green = 255, Blue = 255 };
        }
    }
}
