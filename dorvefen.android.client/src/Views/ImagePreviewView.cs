/*
 * Plain AppCompat activity that shows one image file, named by the "deviceImage" intent extra, in
 * a popup-sized window. The window is sized before the content is set. Rotation repeats that
 * sizing and carries the displayed drawable over to the newly inflated image view. The image view
 * wrapper is disposed on each pause.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;

namespace dorvefen.android.client.Views
{
    [global::Android.App.Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize, Theme = "@style/AppCompatTheme")]
    public class ImagePreviewView : AppCompatActivity
    {
        private ImageView image;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ShowAsPopup(Resource.Layout.ImagePreviewView);
            if (SupportActionBar != null)
            {
                SupportActionBar.Hide();
            }

            // A missing or blank extra leaves the image view empty.
            var imagePath = Intent.GetStringExtra("deviceImage");

            image = FindViewById<ImageView>(Resource.Id.imgPreviewDevice);

            if (!string.IsNullOrWhiteSpace(imagePath))
            {
                // Decodes the whole file at full resolution. If the file cannot be decoded,
                // DecodeFile returns null and the view shows nothing.
                image.SetImageBitmap(BitmapFactory.DecodeFile(imagePath));
            }
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Recomputes the popup size for the new screen dimensions after rotation. The layout
            // is inflated again, so the shown image moves to the new image view (the old view is
            // looked up again, as OnPause may have disposed its peer).
            var drawable = FindViewById<ImageView>(Resource.Id.imgPreviewDevice).Drawable;
            ShowAsPopup(Resource.Layout.ImagePreviewView);
            image = FindViewById<ImageView>(Resource.Id.imgPreviewDevice);
            image.SetImageDrawable(drawable);
        }

        /// <summary>
        /// Same sizing as BaseActivity.ShowAsPopup: the window is 50 pixels smaller than the
        /// display each way, with 0.7 dimming behind. This class has its own copy because it does
        /// not derive from BaseActivity.
        /// </summary>
        protected void ShowAsPopup(int resId)
        {
            Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
            Window.SetFlags(WindowManagerFlags.NotTouchModal, WindowManagerFlags.NotTouchModal);
            WindowManagerLayoutParams attr = Window.Attributes;
            attr.Height = Resources.DisplayMetrics.HeightPixels - 50;
            attr.Width = Resources.DisplayMetrics.WidthPixels - 50;
            attr.Alpha = 1.0f;
            attr.DimAmount = 0.7f;
            Window.Attributes = attr;
            SetContentView(resId);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Disposes the managed wrapper of the image view; later code looks the view up again
            // by id instead of reusing this field.
            image.Dispose();
        }
    }
}
