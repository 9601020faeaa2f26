/*
 * One table row, holding its cells and an array of widths.
 */
using System.Collections.Generic;

namespace SolmeTec.Plugins.Pdf.Models
{
    public class RowModel
    {
        public List<CellModel> Cells { get; set; }
        public float[] Widths { get; set; }
    }
}
