/*
 * Code and value pair whose ToString returns Value, so anything displaying it shows the value, not
 * the code.
 */
namespace dorvefen.crossplatform.viewmodels.Devices.Nameplate.Properties
{
    public struct ValueItem
    {
        public string Code { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Value;
        }
    }
}
