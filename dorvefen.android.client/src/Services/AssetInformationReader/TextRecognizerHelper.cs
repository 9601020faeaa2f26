/*
 * Runs ML Kit text recognition and barcode scanning on one camera frame at a time. When both
 * requests have ended, whether they succeeded or failed, it raises RequestFinished with one list:
 * barcode display values first, then text blocks. The working flag turns away new frames while a
 * pair of requests is still running. Each call resets both end flags and result lists before
 * starting the tasks. The last of the two callbacks to finish sees both flags set and raises the
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Media;
using dorvefen.crossplatform.core.AssetInformationReader.Events;
using dorvefen.android.client.Services.AssetInformationReader.Models;
using dorvefen.crossplatform.core.extensions.Tracking;
using AndroidX.Camera.Core;
using Xamarin.Google.MLKit.Vision.BarCode;
using Xamarin.Google.MLKit.Vision.Common;
using Xamarin.Google.MLKit.Vision.Text;
using static Xamarin.Google.MLKit.Vision.Text.Text;

namespace dorvefen.android.client.Services.AssetInformationReader
{
    public class TextRecognizerHelper
    {
        public event EventHandler<RequestFinishedEventArgs> RequestFinished;

        /// <summary>
        /// Set when a frame is accepted and cleared once results are delivered or starting the
        /// requests throws. Frames that arrive in between are refused.
        /// </summary>
        private bool working;
        private readonly ITextRecognizer textRecognizer;
        private readonly IBarcodeScanner barcodeScanner;
        private readonly List<string> textRequestResults = new List<string>();
        private bool textRequestEnded;
        private readonly List<string> barcodeRequestResults = new List<string>();
        private bool barcodeRequestEnded;

        public TextRecognizerHelper()
        {
            textRecognizer = TextRecognition.GetClient(TextRecognizerOptions.DefaultOptions);
            // The scanner is set to accept every barcode format ML Kit supports.
            barcodeScanner = BarcodeScanning.GetClient(new BarcodeScannerOptions.Builder().SetBarcodeFormats(Barcode.FormatAllFormats).Build());
        }

        public bool CallRequests(IImageProxy image)
        {
            // The input is built before the null check; GenerateInputImage itself returns null for
            // a null image or a proxy without a media image.
            var input = GenerateInputImage(image);
            if (image == null || working)
            {
                return false;
            }

            try
            {
                working = true;

                // Both flags and both lists are reset before either task starts, so results from
                // the previous frame never mix with this one.
                textRequestEnded = false;
                barcodeRequestEnded = false;
                textRequestResults.Clear();
                barcodeRequestResults.Clear();

                // A failed task ends its request with no results, so its end flag is still set and
                // the working flag is cleared.
                textRecognizer.Process(input)
                              .AddOnSuccessListener(new SuccessListener(TextRequestDetection))
                              .AddOnFailureListener(new FailureListener(e => TextRequestDetection(null)));

                barcodeScanner.Process(input)
                              .AddOnSuccessListener(new SuccessListener(BarCodeRequestDetection))
                              .AddOnFailureListener(new FailureListener(e => BarCodeRequestDetection(null)));
            }
            catch (Exception e)
            {
                // Clearing working lets the next frame try again after a failure to start the
                // requests.
                Error.Track(Error.Create(e));
                working = false;
                return false;
            }

            return true;
        }

        private void BarCodeRequestDetection(Java.Lang.Object data)
        {
            try
            {
                // A null result, as passed by the failure callback, adds nothing but still ends
                // the request.
                var list = (System.Collections.IList)data;
                if (list != null)
                {
                    foreach (object code in list)
                    {
                        var barcode = code as Barcode;
                        barcodeRequestResults.Add(barcode.DisplayValue);
                    }
                }
            }
            catch (Exception e)
            {
                Error.Track(Error.Create(e));
            }
            finally
            {
                // Set in finally, so an exception while reading results still counts as the end of
                // the request and cannot leave working stuck.
                barcodeRequestEnded = true;
                ManageCallback();
            }
        }

        private void TextRequestDetection(Java.Lang.Object data)
        {
            try
            {
                if (data is Xamarin.Google.MLKit.Vision.Text.Text text)
                {
                    // Each recognised block is added as one string.
                    textRequestResults.AddRange(text.TextBlocks.Select(b => b.Text));
                }
            }
            catch (Exception e)
            {
                Error.Track(Error.Create(e));
            }
            finally
            {
                textRequestEnded = true;
                ManageCallback();
            }
        }

        private void ManageCallback()
        {
            if (textRequestEnded && barcodeRequestEnded)
            {
                // Example: barcodes ["A"] and text blocks ["B", "C"] give ["A", "B", "C"]. ToList
                // copies the items, so the next call's Clear does not empty the list a handler
                // received.
                RequestFinished?.Invoke(this, new RequestFinishedEventArgs(barcodeRequestResults.Concat(textRequestResults).ToList()));
                working = false;
            }
        }

        private static InputImage GenerateInputImage(IImageProxy image)
        {
            var mediaImage = image?.Image;
            // The proxy's rotation is passed on so recognition sees the frame upright.
            return mediaImage == null ? null : InputImage.FromMediaImage(mediaImage, image.ImageInfo.RotationDegrees);
        }
    }
}
