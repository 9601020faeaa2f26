using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// Repeats its content for each item found under DataSourceKey. Page breaks are never added
    /// unless this is set.
    /// </summary>
    [DataContract]
    public class EOForElement : EOElement
    {
        /// <summary>
        /// Include PageBreaks (manage manualy how page break appear)
        /// </summary>
        [DataMember(Name = "PB")]
        public int PageBreaksInt { get => (int)PageBreaks; set => PageBreaks = (IncludePageBreakType)value; }
        public IncludePageBreakType PageBreaks { get; set; } = IncludePageBreakType.Never;

        /// <summary>
        /// The DataSourceKey
        /// </summary>
        [DataMember(Name = "DtKy")]
        public string DataSourceKey { get; set; }

        [DataMember(Name = "TBM")]
        public EOTextBloc TextBlocModel { get; set; }
    }
}
