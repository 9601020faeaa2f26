using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// The rows come either from the Rows list or from RowModel repeated for each item under
    /// DataSourceKey.
    /// </summary>
    [DataContract]
    public class EOTable : EOElement
    {
        /// <summary>
        /// Table Width in Percentage
        /// </summary>
        [DataMember(Name = "WPer")]
        public float? WidthPercentage { get; set; }

        /// <summary>
        /// Number of columns
        /// </summary>
        [DataMember(Name = "NbCol")]
        public int NumberOfColumns { get; set; }

        /// <summary>
        /// The List of rows
        /// </summary>
        [DataMember(Name = "Rows")]
        public List<EORow> Rows { get; set; } = new List<EORow>();

        /// <summary>
        /// The header row
        /// </summary>
        [DataMember(Name = "HRow")]
        public EORow HeaderRow { get; set; }

        /// <summary>
        /// The footer row
        /// </summary>
        [DataMember(Name = "FRow")]
        public EORow FooterRow { get; set; }

        /// <summary>
        /// The DataSouce Key to use
        /// </summary>
        [DataMember(Name = "DtsKey")]
        public string DataSourceKey { get; set; }

        /// <summary>
        /// In case of data source list. This is the model in this table
        /// </summary>
        [DataMember(Name = "RowMo")]
        public EORow RowModel { get; set; }

        [DataMember(Name = "KeTo")]
        public bool KeepTogether { get; set; } = false;
        [DataMember(Name = "SpRows")]
        public bool SplitRows { get; set; } = false;
        [DataMember(Name = "LoWi")]
        public bool LockedWidth { get; set; } = false;
        /// <summary>
        /// Holds one relative width per column; its length should equal NumberOfColumns.
        /// </summary>
        [DataMember(Name = "CoWi")]
        public float[] ColsWidth { get; set; }

    }
}
