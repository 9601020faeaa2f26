namespace SolmeTec.Plugins.Pdf.Models
{
    /// <summary>
    /// Horizontal and vertical alignments, carried as an int (HoAl, VeAl, HA, VA, TxAl).
    /// </summary>
    public enum TextAlignement
    {
        ALIGN_LEFT = 0,
        ALIGN_CENTER = 1,
        ALIGN_RIGHT = 2,
        ALIGN_TOP = 4
    }
}
