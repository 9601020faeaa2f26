/*
 * Common base for the app's MvvmCross activities, typed on an ExtendViewModel. It styles the
 * action bar, forwards permission results to Xamarin.Essentials, and routes both back and up
 * navigation to the view model's close command. It records the time of each user interaction, and
 * the session check on every resume uses it. Between OnStart and OnStop it follows the view
 * model's working event and locks rotation while work runs. It also starts speech recognition for
 * a given text field and writes the first result back into that field.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Speech;
using Android.Views;
using Android.Widget;
using dorvefen.viewmodels;
using MvvmCross;
using MvvmCross.Platforms.Android.Views;
using System;
using Xamarin.Essentials;


namespace dorvefen.android.client.Views
{
    public abstract class BaseActivity<T> : MvxActivity<T>, ISpeechable where T : ExtendViewModel
    {
        /// <summary>
        /// Menu captured in OnCreateOptionsMenu. It stays null until the system has created the
        /// options menu, so SetMenuItemVisibility must not run before that.
        /// </summary>
        protected IMenu ActionBarMenu { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            if (SupportActionBar != null)
            {
                SupportActionBar.SetDisplayShowTitleEnabled(true);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                SupportActionBar.SetBackgroundDrawable(new ColorDrawable(Android.Graphics.Color.White));
                SupportActionBar.SetDisplayShowHomeEnabled(false);
                SupportActionBar.SetDisplayUseLogoEnabled(false);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwarded so that permission requests made through Xamarin.Essentials receive their
            // results.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnStart()
        {
            base.OnStart();
            // Subscribed here and removed in OnStop, so rotation locking only follows the view
            // model while the activity is visible.
            ViewModel.WorkingUpdate += LockRotation;
        }

        private void LockRotation(object sender, crossplatform.viewmodels.Events.WorkingEventArgs e)
        {
            // Locked keeps the current orientation while work runs; Unspecified hands orientation
            // back to the system when the work ends.
            if (e.IsWorking)
                RequestedOrientation = ScreenOrientation.Locked;
            else
                RequestedOrientation = ScreenOrientation.Unspecified;
        }

        protected override void OnStop()
        {
            base.OnStop();
            ViewModel.WorkingUpdate -= LockRotation;
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            ActionBarMenu = menu;
            return base.OnCreateOptionsMenu(menu);
        }

        protected void SetMenuItemVisibility(int id, bool isVisible)
        {
            var menuItem = ActionBarMenu.FindItem(id);
            if (menuItem != null)
            {
                menuItem.SetVisible(isVisible);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The title is read again on every resume, so view model changes show when returning
            // to the screen.
            Title = ViewModel.PageTitle;
            // Runs on every resume and relies on LastUserInteraction, which OnUserInteraction
            // keeps up to date.
            ViewModel.CheckSessionValidityTime();
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Phones are forced back to portrait; tablets keep whatever orientation they rotated
            // to.
            if (!Resources.GetBoolean(Resource.Boolean.IsTablet))
            {
                RequestedOrientation = ScreenOrientation.Portrait;
            }
        }

        protected void ShowAsPopup(int resId)
        {
            Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
            Window.SetFlags(WindowManagerFlags.NotTouchModal, WindowManagerFlags.NotTouchModal);
            WindowManagerLayoutParams attr = Window.Attributes;
            // Leaves 50 pixels in each dimension. For example, a 1080x1920 display gives a
            // 1030x1870 window, with the content behind dimmed at 0.7.
            attr.Height = Resources.DisplayMetrics.HeightPixels - 50;
            attr.Width = Resources.DisplayMetrics.WidthPixels - 50;
            attr.Alpha = 1.0f;
            attr.DimAmount = 0.7f;
            Window.Attributes = attr;
            SetContentView(resId);
        }

        public override void OnBackPressed()
        {           
            // Base is not called, so back never finishes the activity directly; closing is left to
            // the view model's command.
            ViewModel.CloseCommand.Execute();          
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Forces a garbage collection every time the activity pauses.
            System.GC.Collect();
        }

        public override void OnUserInteraction()
        {
            base.OnUserInteraction();
            BaseViewModel.LastUserInteraction = DateTime.Now;
        }

        public override bool OnSupportNavigateUp()
        {
            // The up arrow goes through the same virtual back handler, so subclasses that override
            // OnBackPressed also change up navigation.
            OnBackPressed();
            return true;
        }

        /// <summary>
        /// Matched in OnActivityResult to tell speech results apart from any other activity result.
        /// </summary>
        private readonly int voiceRequestCode = 10;

        public void StartSpeechRecognizer(EditText editText, string extraMessage = null)
        {
            currentSpeechEditText = editText;
            var voiceIntent = new Intent(RecognizerIntent.ActionRecognizeSpeech);
            voiceIntent.PutExtra(RecognizerIntent.ExtraLanguageModel, RecognizerIntent.LanguageModelFreeForm);
            if (!string.IsNullOrWhiteSpace(extraMessage))
            {
                voiceIntent.PutExtra(RecognizerIntent.ExtraPrompt, extraMessage);
            }
            // Silence thresholds of 5.5 s and a minimum input of 15 s, in milliseconds. Only one
            // result is requested, in the device's default locale.
            voiceIntent.PutExtra(RecognizerIntent.ExtraSpeechInputCompleteSilenceLengthMillis, 5500);
            voiceIntent.PutExtra(RecognizerIntent.ExtraSpeechInputPossiblyCompleteSilenceLengthMillis, 5500);
            voiceIntent.PutExtra(RecognizerIntent.ExtraSpeechInputMinimumLengthMillis, 15000);
            voiceIntent.PutExtra(RecognizerIntent.ExtraMaxResults, 1);
            voiceIntent.PutExtra(RecognizerIntent.ExtraLanguage, Java.Util.Locale.Default);
            StartActivityForResult(voiceIntent, voiceRequestCode);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (resultCode == Result.Ok && requestCode == voiceRequestCode)
            {
                var matches = data.GetStringArrayListExtra(RecognizerIntent.ExtraResults);
                if (matches.Count != 0)
                {
                    string textInput = matches[0];
                    // Caps the text at 500 characters; a 620-character transcript keeps its first
                    // 500.
                    if (textInput.Length > 500)
                        textInput = textInput.Substring(0, 500);
                    // Writes to the field passed to the most recent StartSpeechRecognizer call.
                    currentSpeechEditText.Text = textInput;
                }
            }
        }

        /// <summary>
        /// Only one field is tracked, so a second StartSpeechRecognizer call before the first
        /// result returns redirects that result.
        /// </summary>
        private EditText currentSpeechEditText;
    }
}
