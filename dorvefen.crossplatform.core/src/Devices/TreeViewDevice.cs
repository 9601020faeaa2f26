/*
 * A device tree is built from these nodes, each keeping its parent id and order value. Children
 * are added to a list that is created empty and cannot be replaced.
 */
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Devices
{
    /// <summary>
    /// A device of a diagnostic's tree, with its children.
    /// </summary>
    public class TreeViewDevice
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string DeviceTypeCode { get; set; }
        public int? DeviceParentId { get; set; }
        public int? PosteId { get; set; }
        public int Ordre { get; set; }
        public int TXRStatus { get; set; }
        public List<TreeViewDevice> Children { get; } = new List<TreeViewDevice>();
        /// <summary>
        /// False for an empty list; true once one child is added.
        /// </summary>
        public bool HasChildren => Children.Count > 0;
    }
}
