/*
 * Serializable reference to another PDF. It can be located by a path, by raw content or by a
 * context key, and it carries a page index and X and Y scales that start at 1, which leaves that
 * axis unscaled.
 */
using System.Runtime.Serialization;
using System.Dynamic;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EOImportedPdf : EOElement
    {
        [DataMember(Name = "Pt")]
        public string Path { get; set; }

        /// <summary>
        /// Imported Pdf Content
        /// </summary>
        [DataMember(Name = "Ct")]
        public byte[] Content { get; set; }

        [DataMember(Name = "CxKy")]
        public string ContextKey { get; set; }

        [DataMember(Name = "PI")]
        public int PageIndex { get; set; }

        [DataMember(Name = "SX")]
        public float ScaleX { get; set; } = 1;

        [DataMember(Name = "SY")]
        public float ScaleY { get; set; } = 1;
    }
}
