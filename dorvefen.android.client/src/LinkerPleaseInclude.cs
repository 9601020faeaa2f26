/*
 * Keeps Android, AndroidX, Material and MvvmCross members that bindings reach by name in the built
 * app. It does this by referencing them statically, so the Xamarin linker cannot trim them as
 * unused. Each Include overload takes one type and subscribes to its events, touches property
 * getters and setters, or calls constructors and methods. No result is used anywhere. Lambda
 * locals are never read, and values assigned to parameters are dropped when the method returns.
 * The overloads share no state and can run in any order.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
using Android.App;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.App;
using AndroidX.Core.View.Accessibility;
using Google.Android.Material.Snackbar;
using MvvmCross.Binding.BindingContext;
using MvvmCross.IoC;
using MvvmCross.Navigation;
using Xamarin.Essentials;
using MvvmCross.ViewModels;
using dorvefen.android.client.Controls;

namespace dorvefen.android.client
{
    /// <summary>
    /// Each overload names one bound type or interface and touches only the members of that type
    /// that a binding may use.
    /// </summary>
    public class LinkerPleaseInclude
    {
        public void Include(Android.Widget.Button button) {
            // Subscribing to Click and writing Text references both the event and the Text setter;
            // appending an empty string leaves the text as it was.
            button.Click += (s, e) => {
                button.Text = button.Text + "";
            };
        }

        public void Include(CheckBox checkBox)
        {
            checkBox.CheckedChange += (sender, args) =>
                                       checkBox.Checked = !checkBox.Checked;
        }

        public void Include(Switch @switch)
        {
            @switch.CheckedChange += (sender, args) => @switch.Checked = !@switch.Checked;
        }

        public void Include(View view)
        {
            view.Click += (s, e) => {
                view.ContentDescription = view.ContentDescription + "";
            };
        }

        public void Include(LinearLayout linearLayout)
        {
            // Assigning all three ViewStates values references the Visibility setter, and the last
            // assignment leaves the layout Gone.
            linearLayout.Visibility = ViewStates.Invisible;
            linearLayout.Visibility = ViewStates.Visible;
            linearLayout.Visibility = ViewStates.Gone;
        }

        public void Include(RelativeLayout relativeLayout)
        {
            relativeLayout.Visibility = ViewStates.Invisible;
            relativeLayout.Visibility = ViewStates.Visible;
            relativeLayout.Visibility = ViewStates.Gone;
        }

        public void Include(ToggleButton toggleButton)
        {
            toggleButton.Visibility = ViewStates.Invisible;
            toggleButton.Visibility = ViewStates.Visible;
            toggleButton.Visibility = ViewStates.Gone;
            // Text, TextOn and TextOff are each assigned, so the setters of all three labels are
            // referenced.
            toggleButton.Text = "Text";
            toggleButton.TextOn = "TextOn";
            toggleButton.TextOff = "TextOff";
        }

        public void Include(TextView text)
        {
            text.TextChanged += (sender, args) => text.Text = text.Text + "";
            text.Hint = text.Hint + "";
        }

        public void Include(CheckedTextView text)
        {
            text.TextChanged += (sender, args) => text.Text = text.Text + "";
            text.Hint = text.Hint + "";
        }

        public void Include(CompoundButton cb)
        {
            cb.CheckedChange += (sender, args) => cb.Checked = !cb.Checked;
        }

        public void Include(SeekBar sb)
        {
            // The increment references both the getter and the setter of Progress.
            sb.ProgressChanged += (sender, args) => sb.Progress++;
        }

        public void Include(Activity act)
        {
            act.Title = act.Title + "";
        }

        public void Include(INotifyCollectionChanged changed)
        {
            changed.CollectionChanged += (s, e) => {
                // The interpolation reads every property of NotifyCollectionChangedEventArgs that
                // a collection binding can use; the string is discarded.
                var foo = $"{e.Action}{e.NewItems}{e.NewStartingIndex}{e.OldItems}{e.OldStartingIndex}";
            };
        }

        public void Include(ICommand command)
        {
            command.CanExecuteChanged += (s, e) => {
                // CanExecute and Execute are both called with a null parameter, so the command's
                // two methods stay referenced along with CanExecuteChanged.
                if (command.CanExecute(null))
                    command.Execute(null);
            };
        }

        public void Include(MvxPropertyInjector injector)
        {
            // Assigning to the parameter references the parameterless constructor only; the
            // caller's variable is unchanged because the parameter is passed by value.
            injector = new MvxPropertyInjector();
        }

        public void Include(INotifyPropertyChanged changed) {
            changed.PropertyChanged += (sender, e) => {
                var foo = e.PropertyName;
            };
        }

        /// <summary>
        /// All six events of the autocomplete control get a handler, so each event's add accessor
        /// and argument type stay referenced.
        /// </summary>
        public void Include(EOMvxAutoCompleteTextView autoComp) {
            autoComp.FocusChange += (sender, e) => {
                var foo = e.HasFocus;
            };
            autoComp.TextChanged += (sender, e) => {
                var foo = e.Text;
            };
            autoComp.SelectedObjectChanged += (sender, e) => e.ToString();
            autoComp.PartialTextChanged += (sender, e) => e.ToString();
            autoComp.AfterTextChanged += (sender, e) => {
                var foo = e.Editable;
            };
            autoComp.BeforeTextChanged += (sender, e) => {
                var foo = e.Text;
            };
        }

        public void Include(ImageView image)
        {
            image.Visibility = ViewStates.Invisible;
            image.Visibility = ViewStates.Visible;
            image.Visibility = ViewStates.Gone;
        }

        public void Include(EOImageView image)
        {
            image.Visibility = ViewStates.Invisible;
            image.Visibility = ViewStates.Visible;
            image.Visibility = ViewStates.Gone;
        }

        public void Include(FitWindowsFrameLayout layout) {
            // This overload and the next three reference a constructor by building an instance
            // with the application context.
            layout = new FitWindowsFrameLayout(Application.Context);
        }

        public void Include(AlertDialogLayout alertDialog) {
            alertDialog = new AlertDialogLayout(Application.Context);
        }

        public void Include(DialogTitle alertDialog)
        {
            alertDialog = new DialogTitle(Application.Context);
        }

        public void Include(ButtonBarLayout alertDialog) {
            // Here the two-argument constructor is referenced, with a null attribute set.
            alertDialog = new ButtonBarLayout(Application.Context, null);
        }

        public void Include(Snackbar.SnackbarLayout snackbar) {
            snackbar = new Snackbar.SnackbarLayout(Application.Context);
        }

        public void Include(MvxTaskBasedBindingContext context) {
            // Dispose is referenced on the passed context, and the parameterless constructor is
            // referenced too; that new context is disposed at once.
            context.Dispose();
            new MvxTaskBasedBindingContext().Dispose();
        }

        public void Include(MvxNavigationService service, IMvxViewModelLoader loader) {
            // The constructor is referenced with a null first argument and the passed loader.
            service = new MvxNavigationService(null, loader);
        }

        public void Include(ConsoleColor color) {
            Console.Write("");
            Console.WriteLine("");
            // Reading and then setting ForegroundColor references both accessors and each listed
            // ConsoleColor value; the console ends up DarkGray.
            color = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.ForegroundColor = ConsoleColor.White;
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.ForegroundColor = ConsoleColor.DarkGray;
        }

        public void Include(AccessibilityNodeInfoCompat accessibilityNodeInfoCompat) {
            // The compat wrapper's constructor is referenced with a null wrapped object.
            accessibilityNodeInfoCompat = new AccessibilityNodeInfoCompat(null);
        }

        public void Include(CoreComponentFactory coreComponent) {
            coreComponent = new CoreComponentFactory();
        }
    }
}
