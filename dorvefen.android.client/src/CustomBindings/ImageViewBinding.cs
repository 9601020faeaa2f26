/*
 * Binds a file path string to an EOImageView. An existing file is decoded with downsampling toward
 * the control's RenderWidth and RenderHeight. Anything else, whether null, blank, not a string, or
 * a path with no file, falls back to the control's DefaultDrawableResId looked up in the system
 * resources. Decoding uses the same bounds-then-sample passes as EOImageView, through static
 * copies in this binding.
 */
using System;
using Android.Graphics;
using Android.Net;
using dorvefen.android.client.Controls;
using File = System.IO.File;
using Java.IO;
using MvvmCross.Platforms.Android.Binding.Target;
using dorvefen.crossplatform.viewmodels.Sites.SiteRootChooser;

namespace dorvefen.android.client.CustomBindings
{
    public class ImageViewBinding : MvxAndroidTargetBinding
    {
        #region Constructor

        public ImageViewBinding(object target) : base(target)
        {
        }

        #endregion Constructor

        #region Overrides of MvxPropertyInfoTargetBinding<CircleImageView>

        public override Type TargetType => typeof(string);

        protected override void SetValueImpl(object target, object value)
        {
            // Only EOImageView targets are handled, because the sizes and the default resource
            // come from its properties.
            if (!(target is EOImageView control))
                return;

            if (value is string stringFilePath && !string.IsNullOrWhiteSpace(stringFilePath) && File.Exists(stringFilePath))
            {
                using (var scaledBitmap = DecodeSampledBitmapFromFile(stringFilePath, control.RenderWidth, control.RenderHeight))
                {
                    control.SetImageBitmap(scaledBitmap);
                    return;
                }
            }
            
            // This branch also runs when the file check fails, so a bad path shows the default
            // image rather than leaving the previous one.
            using (var scaledBitmap = DecodeSampledBitmapFromResource(Android.Content.Res.Resources.System, control.DefaultDrawableResId, control.RenderWidth, control.RenderHeight))
            {
                control.SetImageBitmap(scaledBitmap);
                return;
            }
        }

       
        private static Bitmap DecodeSampledBitmapFromFile(string filePath, int reqWidth, int reqHeight)
        {
            // First decode with inJustDecodeBounds=true to check dimensions 
            BitmapFactory.Options options = new BitmapFactory.Options() { InJustDecodeBounds = true };
            // The empty block only runs the bounds pass: its decode returns no bitmap and leaves
            // OutWidth and OutHeight set on options for the sampling step.
            using (var bitmap = BitmapFactory.DecodeFile(filePath, options))
            {

            }

            // Calculate inSampleSize
            options.InSampleSize = CalculateInSampleSize(options, reqWidth, reqHeight);

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            return BitmapFactory.DecodeFile(filePath, options);
        }

        private static Bitmap DecodeSampledBitmapFromResource(Android.Content.Res.Resources res, int resId,
            int reqWidth, int reqHeight)
        {
            // First decode with inJustDecodeBounds=true to check dimensions 
            BitmapFactory.Options options = new BitmapFactory.Options() { InJustDecodeBounds = true };
            using (var bitmap = BitmapFactory.DecodeResource(res, resId, options))
            {

            }

            // Calculate inSampleSize
            options.InSampleSize = CalculateInSampleSize(options, reqWidth, reqHeight);

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            return BitmapFactory.DecodeResource(res, resId, options);
        }

        /// <summary>
        /// The divisor is the shorter side over its requested length, truncated to an int. For
        /// example, a 1200×1600 image at 300×300 uses the width, 1200 / 300 = 4, while an image
        /// within both targets stays at 1.
        /// </summary>
        static int CalculateInSampleSize(BitmapFactory.Options options, int reqWidth, int reqHeight)
        {
            // Raw height and width of image 
            float height = options.OutHeight;
            float width = options.OutWidth;
            double inSampleSize = 1D;

            if (height > reqHeight
                || width > reqWidth)
            {
                inSampleSize = width > height
                    ? height / reqHeight
                    : width / reqWidth;

            }

            return (int)inSampleSize;
        }
        #endregion Overrides of MvxPropertyInfoTargetBinding<CircleImageView>
    }
}
