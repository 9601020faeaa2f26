namespace SolmeTec.Plugins.Pdf.Models.Elements
{
    /// <summary>
    /// Where a loop (EOForElement) breaks the page around its items; carried as an int (PB).
    /// </summary>
    public enum IncludePageBreakType
    {
        Never = 0,
        Before = 1,
        After = 2,
        Between = 3
    }
}
