/*
 * PDF export screen that inflates its layout on each resume and then ensures the export folder
 * exists, handing its path to the view model. On rotation, the layout is inflated again only while
 * the view model is not working.
 */
using Android.Content.PM;
using Android.OS;
using Android.Views;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.viewmodels.Sites;
using Java.IO;
using System;
using System.IO;

namespace dorvefen.android.client.Views
{
    [global::Android.App.Activity(Label = "ExportPdfView", Theme = "@style/AppCompatThemeClose", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, ParentActivity = typeof(SiteArborescenceView))]
    public class ExportPdfView : BaseActivity<ExportPdfViewModel>
    {
        protected override void OnResume()
        {
            base.OnResume();
            SetContentView(Resource.Layout.ExportPdfView);
            // OnResume already runs on the UI thread, so RunOnUiThread executes the folder
            // preparation immediately, after the layout is set.
            RunOnUiThread(new System.Action(this.PrepareExportFolder));
        }

        private void PrepareExportFolder()
        {
            try
            {
                // Builds Downloads/Zallanex/IB2Diag/Exports one level at a time, creating each
                // missing folder. Any failure is tracked and leaves the view model's path unset.
                var storageDir = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads);

                // Path.Combine with a single argument returns it unchanged, so the path is
                // actually built by '/' concatenation.
                string repPath = Path.Combine(storageDir.AbsolutePath + "/Zallanex");
                if (!System.IO.Directory.Exists(repPath))
                    System.IO.Directory.CreateDirectory(repPath);

                repPath = repPath + "/IB2Diag";
                if (!System.IO.Directory.Exists(repPath))
                    System.IO.Directory.CreateDirectory(repPath);

                repPath = repPath + "/Exports";
                if (!System.IO.Directory.Exists(repPath))
                    System.IO.Directory.CreateDirectory(repPath);

                // Set only after all three folder levels exist; an exception at any level skips
                // this line.
                ViewModel.ExportPdfReportPath = repPath;
            }
            catch (Exception ex)
            {
                Error.Track(Error.Create(ex));
            }
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // While work is in progress, the current layout and its bound views are kept.
            if (!ViewModel.IsWorking)
            {
                SetContentView(Resource.Layout.ExportPdfView);
            }
        }
    }
}
