using SolmeTec.Plugins.Pdf.BatchModels;
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// Single-line text. The chapter level decides the numbering prefix, and the separator goes
    /// between the level numbers.
    /// </summary>
    [DataContract]
    public class EOLabel : EOElement
    {
        /// <summary>
        /// Chapter Level Separator separator between Chapter Level numbered titles... ex.: '1.', '1.1' or '2.1-'...
        /// This is number '.' or '- '
        /// </summary>
        [DataMember(Name = "CpLS")]
        public string ChapterLevelSeparator { get; set; } = ".";

        /// <summary>
        /// Chapter or Sectio Level number (range |0; 4|), 4 means section, others are chapters
        /// </summary>
        [DataMember(Name = "CpL")]
        public int ChapterLevel { get; set; }

        /// <summary>
        /// Set Context Data
        /// </summary>
        /// <param name="ctx"></param>
        public new void SetContextData(ContextModel ctx)
        {
            // Only calls the base, so the label's own Text is replaced from context.
            base.SetContextData(ctx);
        }
    }


}
