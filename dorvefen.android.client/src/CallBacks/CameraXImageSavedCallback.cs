/*
 * Turns CameraX in-memory capture results into delegate calls. A failure passes its
 * ImageCaptureException to the error delegate, and a success passes the captured IImageProxy to
 * the second delegate. If a delegate is null, that outcome does nothing.
 */
using System;
using Android.Media;
using AndroidX.Camera.Core;
using AndroidX.Camera.Core.Impl.Utils.Futures;
using Java.Util.Concurrent;
using Object = Java.Lang.Object;

namespace dorvefen.android.client.CallBacks
{ 
    public class CameraXImageSavedCallback : ImageCapture.OnImageCapturedCallback
    {
        private readonly Action<ImageCaptureException> error;
        private readonly Action<IImageProxy> imageSaved;
      
        public CameraXImageSavedCallback(Action<ImageCaptureException> error, Action<IImageProxy> imageSaved)
        {
            this.error = error;
            this.imageSaved = imageSaved;
        }

        public override void OnError(ImageCaptureException exception)
        {
            error?.Invoke(exception);
        }
        public override void OnCaptureSuccess(IImageProxy image)
        {
            imageSaved?.Invoke(image);
        }
    }
}
