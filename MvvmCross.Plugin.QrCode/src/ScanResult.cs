/*
 * Outcome of one scan; as a struct, a fresh value's status is Success, the zero member.
 */
using ZXing;

namespace MvvmCross.Plugin.QrCode
{
    public enum ScanStatus
    {
        Success = 0,
        Canceled = 1,
        Error = 666
    }

    public struct ScanResult
    {
        public ScanStatus ScanStatus { get; set; }
        public Result Result { get; set; }
        public System.Exception Exception { get; set; }
    }
}
