using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// The label is a format pattern in which {0} receives the page number; the total is shown
    /// separately when ShowTotalPageNumer is set.
    /// </summary>
    [DataContract]
    public class EOFooter : EOElement
    {
        /// <summary>
        /// Define how the page number will be printted
        /// </summary>
        [DataMember(Name = "Lb")]
        public string Label { get; set; } = "Page {0} / ";
        /// <summary>
        /// Color of the footer text print
        /// </summary>
        [DataMember(Name = "TxtFtCo")]
        public PdfColor TextFontColor { get; set; }

        /// <summary>
        /// Text Position on X axis
        /// </summary>
        [DataMember(Name = "TxtPosX")]
        public float TextPositionX { get; set; } = 10;

        /// <summary>
        /// Text Position on Y axis
        /// </summary>
        [DataMember(Name = "TxtPosY")]
        public float TextPositionY { get; set; } = 15;

        /// <summary>
        /// Text Width
        /// </summary>
        [DataMember(Name = "TxtWdh")]
        public float TextWidth { get; set; } = 580;

        /// <summary>
        /// Text Height
        /// </summary>
        [DataMember(Name = "TxtHgh")]
        public float TextHeight { get; set; } = 20;

        /// <summary>
        /// Show on first page
        /// </summary>
        [DataMember(Name = "ShwFP")]
        public bool ShowOnFirstPage { get; set; } = true;

        /// <summary>
        /// Show Total Pages number
        /// </summary>
        [DataMember(Name = "ShwTP")]
        public bool ShowTotalPageNumer { get; set; } = true;

        public EOFooter()
        {
            // The footer text is grey by default, unlike the black default font of the document.
            TextFontColor = new PdfColor { Red = 128, Green = 128, Blue = 128 };
        }
    }
}
