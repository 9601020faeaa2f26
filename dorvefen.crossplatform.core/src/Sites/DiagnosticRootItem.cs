/*
 * Row that links a diagnostic id to a device id, with ManageAll false by default.
 */
using System.Diagnostics.CodeAnalysis;

namespace dorvefen.crossplatform.core.Sites
{
    public class DiagnosticRootItem : BaseSqlItem
    {
        public int DiagnosticId { get; set; }
        public int DeviceId { get; set; }
        public bool ManageAll { get; set; } = false;
    }
}
