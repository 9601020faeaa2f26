/*
 * Checks that the device has a camera and asks for camera permission. It then starts the scan
 * screen with a new shared completion source and waits for it. Any text read is wrapped as a ZXing
 * QR code result.
 */
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.Content;
using Android.Content.PM;
using dorvefen.android.client.Views;
using MvvmCross;
using MvvmCross.Platforms.Android;
using MvvmCross.Plugin.QrCode;
using Xamarin.Essentials;

namespace dorvefen.android.client.Services
{
    /// <summary>
    /// Android side of IMvxQrCode: opens QrCodeScanView over the top activity and waits for the
    /// text it reads. A null result (no camera, no permission, screen left) counts as cancelled.
    /// </summary>
    public class QrCodeService : BaseMvxQrCode
    {
        protected override async Task<ZXing.Result> ScanNative(string topText, string bottomText, string cameraUnsupportedMessage)
        {
            // The current top activity launches the scan screen and gives the package manager for
            // the camera check.
            var activity = Mvx.IoCProvider.Resolve<IMvxAndroidCurrentTopActivity>().Activity;
            if (!activity.PackageManager.HasSystemFeature(PackageManager.FeatureCameraAny))
            {
                UserDialogs.Instance.Toast(cameraUnsupportedMessage, null);
                return null;
            }

            // The request is made on the main thread, whichever thread ScanNative runs on.
            var permission = await MainThread.InvokeOnMainThreadAsync(() => Permissions.RequestAsync<Permissions.Camera>());
            if (permission != PermissionStatus.Granted)
            {
                return null;
            }

            // Created before StartActivity, so the scan view has a source to complete as soon as
            // it reads a code or closes.
            QrCodeScanView.Completion = new TaskCompletionSource<string>();
            var intent = new Intent(activity, typeof(QrCodeScanView));
            intent.PutExtra(QrCodeScanView.TopTextExtra, topText);
            intent.PutExtra(QrCodeScanView.BottomTextExtra, bottomText);
            activity.StartActivity(intent);

            var text = await QrCodeScanView.Completion.Task;
            // Only the text and the QR_CODE format are filled; the raw bytes and result points are
            // null.
            return text == null ? null : new ZXing.Result(text, null, null, ZXing.BarcodeFormat.QR_CODE);
        }
    }
}
