using System.Collections.Generic;
using System.Runtime.Serialization;
using SolmeTec.Plugins.Pdf.Models.Attributes;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// Root of a description; page size defaults to A4 and margins to 25 on each side.
    /// </summary>
    [DataContract]
    public class EODoc : EOElement
    {
        /// <summary>
        /// Title of the document
        /// </summary>
        [DataMember(Name = "Tl")]
        public string Title { get; set; }

        /// <summary>
        /// The header of thie document
        /// </summary>
        [DataMember(Name = "He")]
        public EOHeader Header { get; set; }

        /// <summary>
        /// The footer of this document
        /// </summary>
        [DataMember(Name = "Fo")]
        public EOFooter Footer { get; set; }

        /// <summary>
        /// The Page List of this document
        /// </summary>
        [DataMember(Name = "Pgs")]
        public IList<EOPage> Pages { get; set; } = new List<EOPage>();

        /// <summary>
        /// The document page size to use
        /// </summary>
        [DataMember(Name = "PS")]
        public PageSizeModel PageSize { get; set; } = PageSizeModel.A4;

        /// <summary>
        /// The page margins to use
        /// </summary>
        [DataMember(Name = "Ma")]
        public SpacingModel Margin { get; set; } = new SpacingModel { Left = 25,Right = 25,Top = 25, Bottom =25 };

        /// <summary>
        /// These values are the font defaults that children pick up through HeriteFromParent.
        /// </summary>
        public EODoc()
        {
            FontName = "Times-Roman";
            FontEncoding = "Cp1252"; //Unicode(semi-supported)
            FontSize = 16;
            SetFontColor(0, 0, 0);
            FontStyle = Attributes.FontStyle.NORMAL;
        }
    }
}
