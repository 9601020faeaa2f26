namespace SolmeTec.Plugins.Pdf.Models.Attributes
{
    /// <summary>
    /// Font style flags, carried as an int (FtSt).
    /// </summary>
    public enum FontStyle
    {
        NORMAL = 0,
        BOLD = 1,
        ITALIC = 2,
        BOLDITALIC = 3,
        UNDERLINE = 4,
        STRIKETHRU = 8
    }
}
