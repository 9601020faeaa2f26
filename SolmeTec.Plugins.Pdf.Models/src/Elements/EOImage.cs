using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// The image source can be a path, raw bytes, or a context key that SetContextData fills.
    /// </summary>
    [DataContract]
    public class EOImage : EOElement
    {
        /// <summary>
        /// Path where the image is saved
        /// </summary>
        [DataMember(Name = "Pt")]
        public string Path { get; set; }

        /// <summary>
        /// Image Content
        /// </summary>
        [DataMember(Name = "Ct")]
        public byte[] Content { get; set; }

        /// <summary>
        /// The DataContext Image key to find the image to use
        /// </summary>
        [DataMember(Name = "CxKy")]
        public string ContextKey { get; set; }

        /// <summary>
        /// Image percent to scale
        /// </summary>
        [DataMember(Name = "Prt")]
        public float Percent { get; set; }
    }
}
