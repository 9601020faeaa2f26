/*
 * Text block element whose content is a list of paragraphs. Applying context data forwards it to
 * each paragraph in list order.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolmeTec.Plugins.Pdf.BatchModels;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    [DataContract]
    public class EOTextBloc : EOElement
    {
        /// <summary>
        /// The paragraph list
        /// </summary>
        [DataMember(Name = "Pgs")]
        public IList<EOParagraph> Paragraphes { get; set; } = new List<EOParagraph>();

        public new void SetContextData(ContextModel ctx)
        {
            foreach (var p in Paragraphes)
                p.SetContextData(ctx);
        }
    }
}
