/*
 * Table layout for drawing: a position, a column count, rows, and the same three flags that
 * EOTable holds (KeepTogether, SplitRows, LockedWidth).
 */
using System.Collections.Generic;

namespace SolmeTec.Plugins.Pdf.Models
{
    public class TableModel
    {
        public float PositionX { get; set; }
        public float PositionY { get; set; }
        public int Columns { get; set; }
        public List<RowModel> Rows { get; set; }
        public bool KeepTogether { get; set; }
        public bool SplitRows { get; set; }
        public bool LockedWidth { get; set; }

    }
}
