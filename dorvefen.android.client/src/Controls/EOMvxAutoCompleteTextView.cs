/*
 * An MvvmCross auto-complete text box where a release at the right edge either starts speech
 * recognition through an ISpeechable context or clears the input. Clearing runs ClearCommand,
 * which EOMvxAutoCompleteTextViewBinding assigns, or otherwise empties the text. Each constructor
 * reads the two flags from XML attributes. Gaining focus and each filtering pass notify the
 * adapter that its data changed.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using MvvmCross.Platforms.Android.Binding.Views;
using dorvefen.android.client.Views;

namespace dorvefen.android.client.Controls
{
    using Android.Views;
    using Android.Views.InputMethods;
    using Android.Widget;
    using Java.Lang;
    using MvvmCross.Commands;

    [Register("dorvefen.android.client.controls.EOMvxAutoCompleteTextView")]
    public class EOMvxAutoCompleteTextView : MvxAutoCompleteTextView
    {

        #region Properties
        public bool ShowMicrophone { get; set; }
        public bool ShowClear { get; set; }

        /// <summary>
        /// When set, a clear tap runs this command instead of emptying the text, so the view model
        /// decides what clearing means.
        /// </summary>
        public IMvxCommand ClearCommand { get; set; }

        #endregion Properties

        #region Constructor

        public EOMvxAutoCompleteTextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            ReadAttributes(attrs);
            FocusChange += OnFocusChange;
        }

        public EOMvxAutoCompleteTextView(Context context, IAttributeSet attrs, MvxFilteringAdapter adapter) : base(context, attrs, adapter)
        {
            ReadAttributes(attrs);
            FocusChange += OnFocusChange;
        }

        private void OnFocusChange(object sender, FocusChangeEventArgs e)
        {
            // Only gaining focus triggers the notification; losing focus does nothing.
            if (e.HasFocus)
                Adapter.NotifyDataSetChanged();
        }

        protected override void PerformFiltering(ICharSequence text, int keyCode)
        {
            base.PerformFiltering(text, keyCode);
            Adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// For example, Width 500 with TotalPaddingRight 60 accepts releases at x ≥ 440, a narrower
        /// zone than EOEditText's doubled padding.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            // A touch release within the right padding area, where the compound drawable sits,
            // counts as a button tap; GetX is relative to the view.
            if ((ShowMicrophone || ShowClear) && (e.Action == MotionEventActions.Up && e.GetX() >= (this.Width - this.TotalPaddingRight)))
            {
                // If no ISpeechable host is found and ShowClear is off, the tap is not consumed
                // here and reaches the base handler.
                if (ShowMicrophone)
                {
                    var speechable = Context as ISpeechable;
                    if (speechable != null)
                    {
                        speechable.StartSpeechRecognizer(this);
                        return true;
                    }
                }
                if (ShowClear)
                {
                    // The command runs with no parameter, and the text is left to whatever the
                    // bound command does.
                    if (ClearCommand != null)
                        ClearCommand.Execute();
                    else
                        this.Text = string.Empty;
                     
                    // Focus is requested before the keyboard calls so that the soft input targets
                    // this box.
                    this.RequestFocus();
                    var inputMethodManager = Context.GetSystemService(Context.InputMethodService) as InputMethodManager;
                    inputMethodManager.ShowSoftInput(this, ShowFlags.Forced);
                    inputMethodManager.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);

                    return true;
                } 
            }
            return base.OnTouchEvent(e);
        }

        private void ReadAttributes(IAttributeSet attrs)
        {

            // Names are compared as exact strings, and values that are not booleans read as false.
            for (int i = 0; i < attrs.AttributeCount; i++)
            {
                if (attrs.GetAttributeName(i) == "ShowMicrophone")
                {
                    this.ShowMicrophone = attrs.GetAttributeBooleanValue(i, false);
                    continue;
                }

                if (attrs.GetAttributeName(i) == "ShowClear")
                {
                    this.ShowClear = attrs.GetAttributeBooleanValue(i, false);
                    continue;
                }
            }
        }

        #endregion Constructor
    }
}
