/*
 * Text block with a single added alignment; the enum property is not a data member and is
 * serialized as the integer TxAl.
 */
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EOColumnTextBloc : EOTextBloc
    {
        public TextAlignement TextAlignement { get; set; }

        [DataMember(Name = "TxAl")]
        public int TextAlignementInt
        {
            get => (int)TextAlignement;
            set => TextAlignement = (TextAlignement)value;
        }
    }
}
