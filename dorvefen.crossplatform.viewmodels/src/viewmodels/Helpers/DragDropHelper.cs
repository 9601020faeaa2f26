/*
 * Plain holder pairing two settable integer ids, DragId and DropId.
 */
namespace dorvefen.viewmodels.Helpers
{
    public class DragDropHelper
    {
        public int DragId { get; set; }
        public int DropId { get; set; }
    }
}
