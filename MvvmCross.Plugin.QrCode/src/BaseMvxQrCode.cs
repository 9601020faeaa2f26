/*
 * Wraps a subclass's platform scan (ScanNative) in one ScanResult whose status tells success,
 * cancel or error.
 */
using System;
using System.Threading.Tasks;
using MvvmCross;
using Exception = System.Exception;

namespace MvvmCross.Plugin.QrCode
{
    [Preserve(AllMembers = true)]
    public abstract class BaseMvxQrCode : IMvxQrCode
    {
        protected abstract Task<ZXing.Result> ScanNative(string topText, string bottomText, string cameraUnsupportedMessage);

        public async Task<ScanResult> Scan(string topText, string bottomText, string cameraUnsupportedMessage)
        {
            var scanResult = new ScanResult();

            try
            {
                scanResult.Result = await ScanNative(topText, bottomText, cameraUnsupportedMessage);

                // Null or empty text counts as Canceled; otherwise ScanStatus keeps its default of
                // Success.
                if (scanResult.Result == null || string.IsNullOrEmpty(scanResult.Result.Text))
                {
                    scanResult.ScanStatus = ScanStatus.Canceled;
                }
            }
            catch (Exception ex)
            {
                // Any exception from ScanNative is returned in the result, not rethrown, so
                // callers check ScanStatus.
                scanResult.Exception = ex;
                scanResult.ScanStatus = ScanStatus.Error;
            }

            return scanResult;
        }
    }
}
