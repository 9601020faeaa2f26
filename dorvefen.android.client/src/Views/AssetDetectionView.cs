/*
 * Camera screen that streams back-camera frames to a text recognizer and passes any recognized
 * values to the view model. OnCreate inflates the layout, subscribes to the recognizer's finished
 * event and starts the camera. The camera provider resolves asynchronously, and its listener then
 * binds a preview and an image-analysis use case to this activity's lifecycle. At most one frame
 * is held in capturedImage while recognition runs. When recognition finishes, that frame is closed
 * and cleared, which lets the next one through.
 */
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.App;
using Android.OS;
using AndroidX.AppCompat.App;
using AndroidX.Camera.Core;
using AndroidX.Camera.Lifecycle;
using AndroidX.Camera.View;
using AndroidX.Core.Content;
using dorvefen.android.client.Services.AssetInformationReader;
using dorvefen.crossplatform.core.AssetInformationReader;
using dorvefen.crossplatform.core.AssetInformationReader.Events;
using dorvefen.crossplatform.viewmodels.AssetInformationReader;
using dorvefen.viewmodels;
using Google.Common.Util.Concurrent;
using Java.Util.Concurrent;
using MvvmCross;
using MvvmCross.Logging;

namespace dorvefen.android.client.Views
{
    [Activity(Theme = "@style/AppCompatTheme", ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class AssetDetectionView : BaseActivity<AssetDetectionViewModel>, ImageAnalysis.IAnalyzer
    {
        private PreviewView viewFinder;
        /// <summary>
        /// Frame under recognition, or null when none is pending. It is the one-slot gate shared by
        /// AnalyzeText and OnTextRequestFinished.
        /// </summary>
        private IImageProxy capturedImage;

        private readonly IMvxLog loggerService;

        private TextRecognizerHelper textRecognizerHelper;
        private IExecutorService analysisExecutor;

        public AssetDetectionView()
        {
            loggerService = Mvx.IoCProvider.Resolve<IMvxLog>();
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            if (SupportActionBar != null)
            {
                SupportActionBar.Hide();
            }
            SetContentView(Resource.Layout.AssetDetectionView);
            textRecognizerHelper = new TextRecognizerHelper();
            textRecognizerHelper.RequestFinished += OnTextRequestFinished;

            viewFinder = FindViewById<PreviewView>(Resource.Id.viewFinder);

            StartCamera();
            ChangeStatus(AssetDetectionStatus.Processing);
        }


        private void StartCamera()
        {
            loggerService.Info("==== Initialize AssetDetectionView : Start camera");

            IListenableFuture cameraProviderFuture = ProcessCameraProvider.GetInstance(this);

            // The listener runs on the main executor once the provider future has completed, so
            // Get returns without waiting and binding happens on the UI thread.
            cameraProviderFuture.AddListener(new Java.Lang.Runnable(() =>
            {
                ProcessCameraProvider cameraProvider = (ProcessCameraProvider)cameraProviderFuture.Get();

                Preview preview = new Preview.Builder().Build();
                preview.SetSurfaceProvider(viewFinder.SurfaceProvider);

                CameraSelector cameraSelector = CameraSelector.DefaultBackCamera;

                var imageAnalyzer = new ImageAnalysis.Builder().Build();
                // Analysis runs on its own single thread, so Analyze calls never overlap one
                // another; the thread is shut down when the screen is destroyed.
                analysisExecutor = Executors.NewSingleThreadExecutor();
                imageAnalyzer.SetAnalyzer(analysisExecutor, this);
                

                try
                {
                    // Clears any use cases bound earlier before binding preview and analysis
                    // together. A binding failure is only logged, leaving the camera unbound.
                    cameraProvider.UnbindAll();
                    cameraProvider.BindToLifecycle(this, cameraSelector, new UseCase[] {
                        preview,
                        imageAnalyzer});
                }
                catch (global::Java.Lang.Exception ex)
                {
                    loggerService.Error(ex, "Error in Start camera");
                }
            }), ContextCompat.GetMainExecutor(this));
        }
        public void Analyze(IImageProxy imageProxy)
        {
            AnalyzeText(imageProxy);
        }

        private void AnalyzeText(IImageProxy imageProxy)
        {
            if (capturedImage == null)
            {
                capturedImage = imageProxy;                
                // If the recognizer does not accept the frame, it is released at once and the slot
                // reopens, so the next frame is tried.
                if (!textRecognizerHelper.CallRequests(capturedImage))
                {
                    capturedImage.Close();
                    capturedImage = null;
                }
            }
            else
            {
                // A frame arriving while another is pending is closed unused.
                imageProxy.Close();
            }
        }

        /// <summary>
        /// Recognized values go to the view model on a thread-pool task that is not awaited. The
        /// held frame is closed whether or not anything was found, reopening the slot.
        /// </summary>
        private void OnTextRequestFinished(object sender, RequestFinishedEventArgs e)
        {
            if (e.Values.Any())
            {
                Task.Run(async () => await ViewModel.OnTextDetected(e.Values));
            }
            capturedImage.Close();
            capturedImage = null;
        }

        /// <summary>
        /// The status update runs on a background task that is not awaited; the null-conditional
        /// skips it if no view model is set yet.
        /// </summary>
        private void ChangeStatus(AssetDetectionStatus status)
        {
            _ = Task.Run(() =>
            {
                ViewModel?.UpdateStatus(status);
            });
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        public override void Finish()
        {
            base.Finish();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Stops the analysis thread. The null check covers a destroy that happens before the
            // camera listener has run.
            analysisExecutor?.Shutdown();
        }
    }
}
