/*
 * Header element that adds no members to those of EOElement.
 */
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EOHeader : EOElement { }
}
