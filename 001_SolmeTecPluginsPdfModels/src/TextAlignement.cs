namespace SolmeTec.Plugins.Pdf.Models
{
    /// <summary>
    /// Horizontal and vertical alignments, carried as an int (HoAl, VeAl, HA, VA, TxAl).
    /// </summary>
    public enum TextAlignement
    {
        UNDEFINED = -1,
        ALIGN_LEFT = 0,
        ALIGN_CENTER = 1,
        ALIGN_RIGHT = 2,
        ALIGN_JUSTIFIED = 3,
        ALIGN_TOP = 4,
        ALIGN_MIDDLE = 5,
        ALIGN_BOTTOM = 6,
        ALIGN_BASELINE = 7,
        ALIGN_JUSTIFIED_ALL = 8
    }
}
