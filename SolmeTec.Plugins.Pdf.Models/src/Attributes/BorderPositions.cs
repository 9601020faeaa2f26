using System;

namespace SolmeTec.Plugins.Pdf.Models.Attributes
{
    /// <summary>
    /// Sides of a cell or rectangle that get a border.
    /// </summary>
    [Flags]
    public enum BorderPositions
    {
        TOP = 1,
        BOTTOM = 2,
        LEFT = 4,
        RIGHT = 8
    }
}
