/*
 * Shows a back-camera preview and sends frames to an ML Kit scanner set to QR codes only. The
 * result goes back through the static Completion source. OnCreate fills the two captions from the
 * intent extras and builds the scanner. Once the camera provider is ready, it binds preview and
 * analysis to this activity's lifecycle. Analyze lets one frame at a time through to ML Kit; the
 * first frame with a code sets the result and finishes the screen. OnDestroy completes the source
 * with null, which changes nothing if a code already completed it, and closes the scanner.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Gms.Tasks;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Camera.Core;
using AndroidX.Camera.Lifecycle;
using AndroidX.Camera.View;
using AndroidX.Core.Content;
using Google.Common.Util.Concurrent;
using Java.Util.Concurrent;
using Xamarin.Google.MLKit.Vision.BarCode;
using Xamarin.Google.MLKit.Vision.Common;

namespace dorvefen.android.client.Views
{
    /// <summary>
    /// Camera screen of the QR code scanner: the CameraX preview and analysis that
    /// AssetDetectionView uses, with ML Kit reading QR codes only. The first code read completes
    /// Completion and closes the screen; leaving it otherwise completes it with null.
    /// </summary>
    [Activity(Theme = "@style/AppCompatTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class QrCodeScanView : AppCompatActivity, ImageAnalysis.IAnalyzer
    {
        /// <summary>
        /// Keys of the two caption extras that QrCodeService puts into the intent.
        /// </summary>
        public const string TopTextExtra = "topText";
        public const string BottomTextExtra = "bottomText";

        /// <summary>
        /// Static, so the launching service and this activity share one pending result; the service
        /// sets it before starting the activity.
        /// </summary>
        public static TaskCompletionSource<string> Completion { get; set; }

        private IBarcodeScanner barcodeScanner;
        /// <summary>
        /// Set on the analysis thread before a frame goes to ML Kit and cleared in the completion
        /// listener.
        /// </summary>
        private bool working;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SupportActionBar?.Hide();
            SetContentView(Resource.Layout.QrCodeScanView);
            FindViewById<TextView>(Resource.Id.qrTopText).Text = Intent.GetStringExtra(TopTextExtra);
            FindViewById<TextView>(Resource.Id.qrBottomText).Text = Intent.GetStringExtra(BottomTextExtra);

            barcodeScanner = BarcodeScanning.GetClient(new BarcodeScannerOptions.Builder().SetBarcodeFormats(Barcode.FormatQrCode).Build());
            var viewFinder = FindViewById<PreviewView>(Resource.Id.viewFinder);
            // The provider arrives asynchronously; the listener runs on the main executor, where
            // the use cases are bound.
            IListenableFuture cameraProviderFuture = ProcessCameraProvider.GetInstance(this);
            cameraProviderFuture.AddListener(new Java.Lang.Runnable(() =>
            {
                var cameraProvider = (ProcessCameraProvider)cameraProviderFuture.Get();
                var preview = new Preview.Builder().Build();
                preview.SetSurfaceProvider(viewFinder.SurfaceProvider);
                var imageAnalyzer = new ImageAnalysis.Builder().Build();
                imageAnalyzer.SetAnalyzer(Executors.NewSingleThreadExecutor(), this);
                // Clears any use cases already bound to the provider before the preview and the
                // analyzer are bound.
                cameraProvider.UnbindAll();
                cameraProvider.BindToLifecycle(this, CameraSelector.DefaultBackCamera, new UseCase[] { preview, imageAnalyzer });
            }), ContextCompat.GetMainExecutor(this));
        }

        /// <summary>
        /// One frame at a time goes to ML Kit; frames that come while it works are dropped.
        /// </summary>
        public void Analyze(IImageProxy imageProxy)
        {
            var mediaImage = imageProxy.Image;
            // Every frame must be closed or CameraX stops delivering new ones, so skipped or empty
            // frames are closed at once.
            if (working || mediaImage == null)
            {
                imageProxy.Close();
                return;
            }

            working = true;
            // The rotation lets ML Kit read a code from a frame still in sensor orientation.
            var input = InputImage.FromMediaImage(mediaImage, imageProxy.ImageInfo.RotationDegrees);
            barcodeScanner.Process(input).AddOnCompleteListener(new CompleteListener(task =>
            {
                // The frame stays open while ML Kit works on its image; closing it here, with
                // working cleared, lets the next frame in.
                imageProxy.Close();
                working = false;
                // A failed task counts as no codes; with several codes in the frame only the first
                // in the list is used.
                var codes = task.IsSuccessful ? (System.Collections.IList)task.Result : null;
                if (codes != null && codes.Count > 0 && codes[0] is Barcode barcode)
                {
                    // TrySetResult does not throw if the source is already completed.
                    Completion?.TrySetResult(barcode.RawValue);
                    Finish();
                }
            }));
        }

        protected override void OnDestroy()
        {
            // Leaving without a code, for example with the back button, ends the wait with null.
            Completion?.TrySetResult(null);
            barcodeScanner?.Close();
            base.OnDestroy();
        }

        /// <summary>
        /// Wraps a .NET delegate as the Java object that Play Services needs for completion
        /// callbacks.
        /// </summary>
        private class CompleteListener : Java.Lang.Object, IOnCompleteListener
        {
            private readonly System.Action<Android.Gms.Tasks.Task> onComplete;

            public CompleteListener(System.Action<Android.Gms.Tasks.Task> onComplete)
            {
                this.onComplete = onComplete;
            }

            public void OnComplete(Android.Gms.Tasks.Task task)
            {
                onComplete(task);
            }
        }
    }
}
