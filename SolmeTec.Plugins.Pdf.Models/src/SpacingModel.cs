/*
 * Spacing on four sides (left, top, right, bottom), used for margins and padding and serialized
 * under the short keys Lt, Tp, Rt and Bt.
 */
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models
{
    [DataContract]
    public class SpacingModel
    {
        [DataMember(Name = "Lt")]
        public float Left { get; set; }

        [DataMember(Name = "Tp")]
        public float Top { get; set; }

        [DataMember(Name = "Rt")]
        public float Right { get; set; }

        [DataMember(Name = "Bt")]
        public float Bottom { get; set; }
    }
}
