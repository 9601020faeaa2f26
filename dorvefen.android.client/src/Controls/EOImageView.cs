/*
 * An ImageView that decodes a bitmap from a file or resource at a reduced sample size before
 * showing it. RenderWidth and RenderHeight come from XML attributes, and DefaultDrawableResId is
 * set to the placeholder drawable when attributes are read. Each decode runs in two passes: a
 * bounds-only pass fills in the image size, CalculateInSampleSize turns that size into a divisor,
 * and a second pass decodes the bitmap and sets it.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;

namespace dorvefen.android.client.Controls
{
    [Register("dorvefen.android.client.controls.EOImageView")]
    public class EOImageView : ImageView
    {
        #region Properties

        /// <summary>
        /// These are the target sizes used for sampling. They stay 0 when no matching attribute is
        /// present, and become 150 when the attribute exists but its value does not parse as an
        /// int.
        /// </summary>
        public int RenderWidth { get; set;  }
        public int RenderHeight { get; set; }
        /// <summary>
        /// Only the constructors that read attributes set this to the placeholder drawable; the
        /// context-only and JNI-handle constructors leave it at 0.
        /// </summary>
        public int DefaultDrawableResId { get; set; }
         
        #endregion Properties

        #region Constructor

        public EOImageView(Context context) : base(context)
        {
        }

        public EOImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            ReadAttributes(attrs);
        }

        public EOImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            ReadAttributes(attrs);
        }

        public EOImageView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
            ReadAttributes(attrs);
        }

        /// <summary>
        /// The Android runtime binding uses this constructor to wrap an existing Java object, and
        /// it reads no attributes.
        /// </summary>
        protected EOImageView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
        #endregion Constructor

        #region Class Method

        private void ReadAttributes(IAttributeSet attrs)
        {

            for (int i = 0; i < attrs.AttributeCount; i++)
            {
                if (attrs.GetAttributeName(i) == "RenderWidth")
                {
                    this.RenderWidth = attrs.GetAttributeIntValue(i, 150);
                    continue;
                }

                if (attrs.GetAttributeName(i) == "RenderHeight")
                {
                    this.RenderHeight = attrs.GetAttributeIntValue(i, 150);
                    continue;
                }
            }
            this.DefaultDrawableResId = Resource.Drawable.placeholder;
        }

        public void DecodeSampledBitmapFromFile(string filePath, int reqWidth, int reqHeight)
        {
            // First decode with inJustDecodeBounds=true to check dimensions 
            BitmapFactory.Options options = new BitmapFactory.Options() { InJustDecodeBounds = true };
            // In bounds-only mode the decode yields no bitmap but fills OutWidth and OutHeight,
            // which CalculateInSampleSize reads inside the block.
            using (var bitmap = BitmapFactory.DecodeFile(filePath, options)) 
            {
                options.InSampleSize = CalculateInSampleSize(options, reqWidth, reqHeight);
            }

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            // The same options object now carries InSampleSize, so this decode returns the image
            // shrunk by that factor in each dimension.
            SetImageBitmap(BitmapFactory.DecodeFile(filePath, options));
        }

        public void DecodeSampledBitmapFromResource(Resources res, int resId, int reqWidth, int reqHeight)
        {
            // First decode with inJustDecodeBounds=true to check dimensions 
            BitmapFactory.Options options = new BitmapFactory.Options() { InJustDecodeBounds = true };
            using (var bitmap = BitmapFactory.DecodeResource(res, resId, options))
            {
                options.InSampleSize = CalculateInSampleSize(options, reqWidth, reqHeight);
            }

            // Decode bitmap with inSampleSize set
            options.InJustDecodeBounds = false;
            SetImageBitmap(BitmapFactory.DecodeResource(res, resId, options));
        }

        /// <summary>
        /// The result is the smaller image side divided by its matching requested side, truncated
        /// to an int; an image within both requested sides keeps 1. For example, 4000×3000 against
        /// 150×150 gives 3000 / 150 = 20, and 400×100 gives 100 / 150 ≈ 0.67, which casts to 0.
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
        #endregion Class Method
    }
}
