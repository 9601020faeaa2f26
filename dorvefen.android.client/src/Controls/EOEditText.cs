/*
 * An EditText that treats a release over its right-hand compound drawable as a button. The button
 * either starts speech recognition through a hosting context that implements ISpeechable, or
 * empties the text and brings up the keyboard. ShowMicrophone and ShowClear come from matching XML
 * attributes. The four compound drawables are captured once at construction, and with ShowClear on
 * they are re-applied from that saved copy after each text change.
 */
namespace dorvefen.android.client.Controls
{
    using Android.Content;
    using Android.Graphics.Drawables;
    using Android.Runtime;
    using Android.Text;
    using Android.Util;
    using Android.Views;
    using Android.Views.InputMethods;
    using Android.Widget;
    using Views;

    /// <summary>
    /// Edit text with optional microphone and clear buttons; with clear shown, the right-hand
    /// drawable is shown only while there is text.
    /// </summary>
    [Register("dorvefen.android.client.controls.EOEditText")]
    public class EOEditText : EditText
    {
        #region Properties

        public bool ShowMicrophone { get; set; }
        public bool ShowClear { get; set; }

        /// <summary>
        /// These are positions in the four-element array that GetCompoundDrawables returns, which
        /// Android orders left, top, right, bottom.
        /// </summary>
        private const int leftDrawableIndex = 0;
        private const int topDrawableIndex = 1;
        private const int rightDrawableIndex = 2;
        private const int bottomDrawableIndex = 3;


        /// <summary>
        /// These copies of the drawables set in XML are kept because UpdateShowClear removes the
        /// right one from the view and needs this copy to put it back.
        /// </summary>
        private Drawable leftDrawable;
        private Drawable topDrawable;
        private Drawable rightDrawable;
        private Drawable bottomDrawable;

        #endregion Properties

        #region Constructor
         
        /// <summary>
        /// No attribute set is read here, so ShowMicrophone and ShowClear stay false unless set
        /// later in code, and UpdateShowClear applies all four saved drawables.
        /// </summary>
        public EOEditText(Context context) : base(context)
        {
            SaveDrawables();
            UpdateShowClear();
            AfterTextChanged += EOEditText_AfterTextChanged;
        }

        /// <summary>
        /// Attributes are read before UpdateShowClear so that it sees the real ShowClear value.
        /// Drawables are saved before it because it may drop the right drawable from the view, and
        /// only the saved copy could restore it.
        /// </summary>
        public EOEditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            ReadAttributes(attrs);
            SaveDrawables();
            UpdateShowClear();
            AfterTextChanged += EOEditText_AfterTextChanged;
        }

        public EOEditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            ReadAttributes(attrs);
            SaveDrawables();
            UpdateShowClear();
            AfterTextChanged += EOEditText_AfterTextChanged;
        }

        public EOEditText(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
            ReadAttributes(attrs);
            SaveDrawables();
            UpdateShowClear();
            AfterTextChanged += EOEditText_AfterTextChanged;
        }

        private void SaveDrawables()
        {
            // If no array comes back, the null-conditional index leaves each field null.
            leftDrawable = GetCompoundDrawables()?[leftDrawableIndex];
            topDrawable = GetCompoundDrawables()?[topDrawableIndex];
            rightDrawable = GetCompoundDrawables()?[rightDrawableIndex];
            bottomDrawable = GetCompoundDrawables()?[bottomDrawableIndex];
        }

        private void ReadAttributes(IAttributeSet attrs)
        {
            // With a null attribute set, the comparison against null is false, so the loop does
            // not run. Names are compared as exact strings, and a value that is not a boolean
            // reads as false.
            for (int i = 0; i < attrs?.AttributeCount; i++)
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

        #region Event Overrides

        public override bool OnTouchEvent(MotionEvent e)
        {
            // The tap zone starts twice the total right padding in from the right edge. For
            // example, Width 500 and TotalPaddingRight 60 accept a release at x ≥ 380. Only the Up
            // action counts, so presses and moves in the zone still reach the base handler.
            if ((ShowMicrophone || ShowClear) && (e.Action == MotionEventActions.Up && e.GetX() >= (this.Width - this.TotalPaddingRight * 2)))
            {
                if (ShowMicrophone)
                { 
                    // The microphone takes priority when the hosting context implements
                    // ISpeechable. Otherwise control falls to the clear branch, and with ShowClear
                    // off the tap is still consumed with nothing done.
                    var speechable = Context as ISpeechable;
                    if (speechable != null)
                    {
                        speechable.StartSpeechRecognizer(this);
                        return true;
                    }
                }
                if (ShowClear)
                {
                    // Emptying the text raises AfterTextChanged, which with ShowClear on hides the
                    // right drawable again.
                    this.Text = string.Empty;
                    this.RequestFocus();
                    // Focus is requested first so that the soft keyboard calls target this view.
                    var inputMethodManager = Context.GetSystemService(Context.InputMethodService) as InputMethodManager;
                    inputMethodManager.ShowSoftInput(this, ShowFlags.Forced);
                    inputMethodManager.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
                } 
                return true;

            }
            return base.OnTouchEvent(e);
        }

        /// <summary>
        /// The drawable update runs only when ShowClear is on; otherwise the drawables applied at
        /// construction stay as they are.
        /// </summary>
        private void EOEditText_AfterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            if (this.ShowClear)
            {
                this.UpdateShowClear();
            }
        }

        private void UpdateShowClear()
        {
            // With clear shown, empty text hides the right drawable; any text restores the saved
            // one. Without it the saved drawable (such as the microphone) always stays.
            if (ShowClear && string.IsNullOrEmpty(Text))
            {
                // Null in the right slot removes the drawable from the view, while rightDrawable
                // keeps the saved copy for the next non-empty text.
                SetCompoundDrawablesWithIntrinsicBounds(leftDrawable, topDrawable, null, bottomDrawable);
                return;
            }
            SetCompoundDrawablesWithIntrinsicBounds(leftDrawable, topDrawable, rightDrawable, bottomDrawable);
        }

        #endregion Event Overrides
    }
}
