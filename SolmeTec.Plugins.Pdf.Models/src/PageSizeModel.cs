namespace SolmeTec.Plugins.Pdf.Models
{
    /// <summary>
    /// Page size in points (1/72 inch).
    /// </summary>
    public class PageSizeModel
    {
        public float Width { get; set; }
        public float Height { get; set; }

        /// <summary>
        /// A new A4 portrait size on each call, so a document cannot change the shared value.
        /// </summary>
        public static PageSizeModel A4 => new PageSizeModel { Width = 595, Height = 842 };
    }
}
