namespace SolmeTec.Plugins.Pdf.Models.Attributes
{
    /// <summary>
    /// Font style flags, carried as an int (FtSt).
    /// </summary>
    public enum FontStyle
    {
        NORMAL = 0
    }
}
