/*
 * A paragraph is a label that groups further labels. It has its own padding, a vertical and a
 * horizontal alignment and a leading value, and it passes context data down to each of its labels.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolmeTec.Plugins.Pdf.BatchModels;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EOParagraph : EOLabel
    {
        /// <summary>
        /// Paragraph padding left, top, righ, bottom
        /// </summary>
        [DataMember(Name = "Pd")]
        public SpacingModel Padding { get; set; }

        /// <summary>
        /// Vertical alignment starts at ALIGN_TOP, and horizontal alignment keeps the enum's
        /// default value. Both are serialized only through the integers HA and VA.
        /// </summary>
        public TextAlignement VerticalAlignement { get; set; } = TextAlignement.ALIGN_TOP;
        public TextAlignement HorizontAlignement { get; set; }

        [DataMember(Name = "HA")]
        public int HorizontAlignementInt { get => (int)HorizontAlignement; set => HorizontAlignement = (TextAlignement)value; }
        [DataMember(Name = "VA")]
        public int VerticalAlignementInt { get => (int)VerticalAlignement; set => VerticalAlignement = (TextAlignement)value; }


        [DataMember(Name = "Lbs")]
        public IList<EOLabel> Labels { get; set; } = new List<EOLabel>();

        /// <summary>
        /// Leading is not a data member, so it is not serialized; a new paragraph gets 20 from the
        /// constructor.
        /// </summary>
        public int Leading { get; set; }

        public EOParagraph()
        {
            Leading = 20;
            SetPadding(0,0,0,0);
        }

        public void SetPadding(float left, float top, float right, float bottom)
        {
            Padding = new SpacingModel { Left = left, Top = top, Right = right, Bottom = bottom };
        }

        /// <summary>
        /// This method hides the base method, so it runs only through an EOParagraph reference. It
        /// forwards the context to each label in list order.
        /// </summary>
        public new void SetContextData(ContextModel ctx)
        {
            foreach (var label in Labels)
                label.SetContextData(ctx);
        }
    }
}
