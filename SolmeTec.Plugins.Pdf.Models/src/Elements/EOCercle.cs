using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// Only the radius is specific; the centre comes from the inherited position.
    /// </summary>
    [DataContract]
    public class EOCercle : EOElement
    {
        /// <summary>
        /// Radius of the circle
        /// </summary>
        [DataMember(Name = "Rd")]
        public float Radius { get; set; }
    }
}
