/*
 * Table row whose cells are serialized under the key Cells. Applying context data visits each cell
 * first, then the row's own text, image and imported PDF through the base method.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolmeTec.Plugins.Pdf.BatchModels;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EORow : EOElement
    {
        /// <summary>
        /// The cells List
        /// </summary>
        [DataMember(Name = "Cells")]
        public List<EOCell> Cells { get; set; } = new List<EOCell>();

        public new void SetContextData(ContextModel ctx)
        {
            foreach (var cell in Cells)
                cell.SetContextData(ctx);
            base.SetContextData(ctx);
        }
    }
}
