/*
 * Login screen activity that also starts App Center analytics and crash reporting, and attaches
 * the app's log file to crash reports. The layout is set in OnResume rather than in OnCreate, and
 * set again on rotation unless the view model is busy. Each time the layout is set, the
 * forgot-password link is underlined and given its click handler.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using MvvmCross.Commands;
using Android.Content.PM;
using dorvefen.android.client.Controls;
using dorvefen.crossplatform.viewmodels.Identification;
using System;
using NLog;
using System.IO;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Android.Graphics;
using Android.Widget;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.viewmodels.Identification;
using dorvefen.viewmodels;
using MvvmCross;
using MvvmCross.Platforms.Android.Views;
using Android.OS;
using dorvefen.crossplatform.core;
using Xamarin.Essentials;
using System.Collections.Generic;

namespace dorvefen.android.client.Views
{
    /// <summary>
    /// Because orientation and screen-size changes are declared here, they reach
    /// OnConfigurationChanged instead of recreating the activity.
    /// </summary>
    [Activity(Label = "IB2Diag", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, Theme = "@style/AppCompatTheme", Icon = "@drawable/icon")]
    public class LoginView : BaseActivity<LoginViewModel>
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            if (this.SupportActionBar != null)
            {
                this.SupportActionBar.Hide();
            }

            // Fade animations replace the default transition into this screen.
            this.OverridePendingTransition(Resource.Animation.fadein, Resource.Animation.fadeout);

            // App center log; the callback is set, not added, so a later login screen replaces it
            // and no earlier one is kept alive.
            Crashes.GetErrorAttachments = GetErrorAttachments;

            // Starts the Analytics and Crashes services. The attachment callback is assigned
            // before this call.
            AppCenter.Start("<appcenter-app-secret>", typeof(Analytics), typeof(Crashes));

            // Initializes Xamarin.Essentials with this activity and its saved state.
            Platform.Init(this, bundle);
        }

        /// <summary>
        /// Builds the crash-report attachments: the log file from the app's files directory, sent
        /// as plain-text binary. If the file is absent, or reading it throws, a short text
        /// attachment is sent instead, and a read error is also tracked.
        /// </summary>
        private IEnumerable<ErrorAttachmentLog> GetErrorAttachments(ErrorReport report)
        {
            var path = System.IO.Path.Combine(Android.App.Application.Context.FilesDir.Path, "Logs", "IB2Diag-Log.log");
           
            byte[] content;
            if (File.Exists(path))
            {
                try
                {
                    content = File.ReadAllBytes(path);
                }
                catch (Exception e)
                {
                    // Track error
                    Error.Track(Error.Create(e));

                    // Could not get the log file
                    return new[] { ErrorAttachmentLog.AttachmentWithText("No log file", "nolog.txt") };
                }
            }
            else
            {
                // No log file to send
                return new[] { ErrorAttachmentLog.AttachmentWithText("No log file", "nolog.txt") };
            }

            return new[] { ErrorAttachmentLog.AttachmentWithBinary(content, "IB2Diag-Log.log", "text/plain") };
        }

        /// <summary>
        /// While the view model reports work in progress, the current layout is kept. Otherwise the
        /// layout is inflated again for the new configuration and the link is set up again.
        /// </summary>
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            if (!ViewModel.IsWorking)
            {
                this.SetContentView(Resource.Layout.LoginView);

                this.UnderlineLink();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The layout is set on every resume, so the link must be set up again on the new
            // views.
            this.SetContentView(Resource.Layout.LoginView);
            this.UnderlineLink();
        }

        /// <summary>
        /// Adds the underline flag to the link's existing paint flags and attaches the
        /// forgot-password handler. The handler sets ResetPinNeeded before running LoginCommand, so
        /// the flag is already set when the command runs. Both callers have just set a fresh
        /// layout, so each handler goes onto a new link view.
        /// </summary>
        private void UnderlineLink()
        {
            TextView forgotPasswordLink = (TextView)this.FindViewById(Resource.Id.lnkForgotPassword);
            forgotPasswordLink.PaintFlags = forgotPasswordLink.PaintFlags | PaintFlags.UnderlineText;
            forgotPasswordLink.Click += (s, e) => { ViewModel.ResetPinNeeded = true; ViewModel.LoginCommand.Execute(); };
        }
    }
}
