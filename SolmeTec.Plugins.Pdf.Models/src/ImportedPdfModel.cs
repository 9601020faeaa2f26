/*
 * Describes pages of another PDF to place: its path, a list of page numbers, a position, and X and
 * Y scales that start at 1.
 */
using System.Collections.Generic;
using System.IO;

namespace SolmeTec.Plugins.Pdf.Models
{
    public class ImportedPdfModel
    {
        public float PositionX { get; set; }
        public float PositionY { get; set; }
        public string Path { get; set; }
        public List<int> Pages { get; set; }
        public float ScaleX { get; set; } = 1;
        public float ScaleY { get; set; } = 1;
    }
}
