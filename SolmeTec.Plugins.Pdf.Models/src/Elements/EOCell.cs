/*
 * Table cell in the serialized document tree: alignments, leading, ascender, descender and padding
 * flags, a border model, the paragraphs it holds, and its column and row spans. The enum
 * alignments are stored through integer mirror properties, and context data is applied through the
 * base element.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolmeTec.Plugins.Pdf.BatchModels;
using SolmeTec.Plugins.Pdf.Models.Attributes;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EOCell : EOElement
    {
        /// <summary>
        /// These enum properties are not data members; they are serialized only through the
        /// integers HoAl and VeAl below.
        /// </summary>
        public TextAlignement HorizontalAlignment { get; set; }
        public TextAlignement VerticalAlignment { get; set; }

        /// <summary>
        /// The value is cast to and from the enum's integer, so an integer with no matching
        /// TextAlignement member is kept as that raw value and does not throw.
        /// </summary>
        [DataMember(Name = "HoAl")]
        public int HorizontalAlignmentInt
        {
            get => (int)HorizontalAlignment;
            set => HorizontalAlignment = (TextAlignement)value;
        }
        [DataMember(Name = "VeAl")]
        public int VerticalAlignmentInt
        {
            get => (int)VerticalAlignment;
            set => VerticalAlignment = (TextAlignement)value;
        }

        [DataMember(Name = "Le")]
        public float Leading { get; set; }

        [DataMember(Name = "UseAs")]
        public bool UseAscender { get; set; }

        [DataMember(Name = "UseDes")]
        public bool UseDescender { get; set; }

        [DataMember(Name = "UseBPadd")]
        public bool UseBorderPadding { get; set; }

        [DataMember(Name = "NoWr")]
        public bool NoWrap { get; set; }

        /// <summary>
        /// Write padding
        /// </summary>
        [DataMember(Name = "Padd")]
        public SpacingModel Padding { get; set; }

        /// <summary>
        /// Write Border
        /// </summary>
        [DataMember(Name = "BoMo")]
        public BorderModel BorderModel { get; set; } = new BorderModel();

        /// <summary>
        /// Add a Paragraph
        /// </summary>
        [DataMember(Name = "PGs")]
        public IList<EOParagraph> Paragraphes { get; set; } = new List<EOParagraph>();

        /// <summary>
        /// Cell Span column
        /// </summary>
        [DataMember(Name = "CoSp")]
        public int ColSpan { get; set; } = 1;

        /// <summary>
        /// Cell Span row
        /// </summary>
        [DataMember(Name = "RoSp")]
        public int RowSpan { get; set; } = 1;

        /// <summary>
        /// Set Context Data
        /// </summary>
        /// <param name="ctx"></param>
        public new void SetContextData(ContextModel ctx)
        {
            // The method is declared with new, so it runs only when called through an EOCell
            // reference; a call through an EOElement reference goes straight to the base method.
            base.SetContextData(ctx);
        }
    }
}
