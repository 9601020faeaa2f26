/*
 * Serializable underline settings under the short keys Th and Dt: a thickness that defaults to 0.5
 * and a distance that defaults to -2.
 */
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Attributes
{
    [DataContract]
    public class UnderlineModel
    {
        /// <summary>
        /// The underline thickness
        /// </summary>
        [DataMember(Name = "Th")]
        public float Thickness { get; set; } = 0.5f;
        [DataMember(Name = "Dt")]
        public float Distance { get; set; } = -2;
    }
}
