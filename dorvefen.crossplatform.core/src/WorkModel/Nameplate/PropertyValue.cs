/*
 * Value that pairs a property code with a string value and a free-input flag.
 */
namespace dorvefen.crossplatform.core.WorkModel.Nameplate
{
    public struct PropertyValue
    {
        public string Code { get; set; }
        public string Value { get; set; }
        public bool IsFreeInput { get; set; }
    }
}
