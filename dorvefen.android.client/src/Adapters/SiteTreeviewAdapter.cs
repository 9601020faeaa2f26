/*
 * Binds the site tree rows and manages one popup menu with copy, paste and delete buttons that all
 * rows share. The constructor inflates and sizes the popup once. Each GetView wires drag, touch
 * and click handling for its row, indents and shades the row by level, and hooks up the row's
 * popup button. Opening the popup stores that row's item in a shared field, which the menu buttons
 * then pass to the view model's copy, paste and delete commands. The menu's child views are looked
 * up, and their handlers added, on the first GetView only.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using dorvefen.android.client.GesturesListener;
using dorvefen.android.client.Views;
using dorvefen.viewmodels.Helpers;
using dorvefen.viewmodels.Sites;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;

namespace dorvefen.android.client.Adapters
{
    class SiteTreeviewAdapter : MvxAdapter
    {
        private readonly MvxListView list;
        private readonly View layoutMenu;
        private readonly PopupWindow menu;
        /// <summary>
        /// Item of the row whose popup opened last; the three menu buttons act on it.
        /// </summary>
        private SiteArborescenceItemViewModel itemViewModel;
        private readonly SiteArborescenceView masterView;
        /// <summary>
        /// Menu controls found on the first GetView; they are null until then, so
        /// ShowAllButtonsPopupMenu must not run before it.
        /// </summary>
        private ImageButton actionDelete;
        private ImageButton actionPaste;
        private ImageButton actionCopy;
        private LinearLayout deleteLayout;
        private LinearLayout copyLayout;
        private LinearLayout pasteLayout;

        public SiteTreeviewAdapter(SiteArborescenceView masterView, IMvxAndroidBindingContext bindingContext, MvxListView list)
            : base(masterView, bindingContext)
        {
            this.masterView = masterView;
            this.list = list;
            var layoutInflater = (LayoutInflater)masterView.GetSystemService(Context.LayoutInflaterService);
            layoutMenu = layoutInflater.Inflate(Resource.Layout.site_btn_popup, (ViewGroup)masterView.FindViewById(Resource.Id.rPopupBtnlayout));

            // Measures with no size limits so the popup can take the menu's natural width and
            // height.
            layoutMenu.Measure(View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified), View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
            // The last argument makes the popup focusable, so it receives touches and the back key
            // while it is open.
            menu = new PopupWindow(layoutMenu, layoutMenu.MeasuredWidth, layoutMenu.MeasuredHeight, true);

            menu.Dismiss();
            
            // A background together with OutsideTouchable lets a touch outside the popup dismiss
            // it; the background here is a 1 by 1 alpha-only bitmap.
            menu.SetBackgroundDrawable(new BitmapDrawable(masterView.Resources, Bitmap.CreateBitmap(1, 1, Bitmap.Config.Alpha8)));
            menu.OutsideTouchable = true;
        }

        protected override void JavaFinalize()
        {
            // Clears the bindings when the Java peer is finalized, before the base cleanup runs.
            BindingContext?.ClearAllBindings();
            base.JavaFinalize();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = base.GetView(position, convertView, parent);
            // The row's own item; the shared field is set only when a row's popup opens, so
            // binding other rows meanwhile does not move it.
            var rowViewModel = masterView.ViewModel.Devices[position];
            
            var relativeLayout = view.FindViewById<RelativeLayout>(Resource.Id.rDevice);

            var actionIcon = view.FindViewById<View>(Resource.Id.vLLogo);

            // One listener per row handles the logo's touch and the row's drag and click events,
            // and is built around the row's own item.
            var listener = new DragListener(new DragDropHelper(), masterView, rowViewModel, list, relativeLayout);

            actionIcon.SetOnTouchListener(listener);

            relativeLayout.SetOnDragListener(listener);
            relativeLayout.SetOnClickListener(listener);
            // Indents by 20 per level; for example, level 2 gives a margin of 40.
            var localParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent,
                RelativeLayout.LayoutParams.MatchParent)
            { LeftMargin = rowViewModel.Level * 20};
            relativeLayout.LayoutParameters = localParams;
            // Shades deeper rows darker: level 0 is white at 255, and level 3 is 216 on each
            // channel.
            var color = 255 - (rowViewModel.Level * 13);
            relativeLayout.SetBackgroundColor(Color.Rgb(color, color, color));

            View popupAction = view.FindViewById<View>(Resource.Id.Popup_Action);

            // The handler is added once, when the row view is new; a recycled view keeps it, and
            // the tag tells it which row the view shows now.
            if (popupAction.Tag == null) popupAction.Click += (s, args) =>
            {
                // The tag can point past the end of the list if it shrank after the row was bound;
                // in that case the list is redrawn instead of opening the menu.
                if ((int)popupAction.Tag >= masterView.ViewModel.Devices.Count)
                {
                    list.PostInvalidateOnAnimation();
                    return;
                }

                itemViewModel = masterView.ViewModel.Devices[(int)popupAction.Tag];

                // Paste shows as disabled and grey when the view model reports that nothing can be
                // pasted onto this item, and as enabled and green otherwise.
                if (!masterView.ViewModel.CheckPasteAvailable(itemViewModel.Id))
                {
                    pasteLayout.Enabled = false;
                    actionPaste.Enabled = false;
                    actionPaste.SetImageResource(Resource.Drawable.paste_btn_off);
                    pasteLayout.SetBackgroundColor(Color.Rgb(161, 161, 161));
                }
                else
                {
                    pasteLayout.Enabled = true;
                    actionPaste.Enabled = true;
                    actionPaste.SetImageResource(Resource.Drawable.paste_btn);
                    pasteLayout.SetBackgroundColor(Color.Rgb(51, 165, 76));
                }

                // Rows at level 0 show only paste; copy and delete are hidden for them.
                if (itemViewModel.Level == 0)
                {
                    ShowAllButtonsPopupMenu(false);
                }
                else
                {
                    ShowAllButtonsPopupMenu(true);
                }

                menu.ShowAsDropDown(popupAction, 0, 0);
            };
            popupAction.Tag = position;

            // Runs only on the first GetView, while all three buttons are still null; later calls
            // reuse the found views and their handlers.
            if (actionDelete == null && actionCopy == null && actionPaste == null)
            {
                actionDelete = layoutMenu.FindViewById<ImageButton>(Resource.Id.actionDelete);
                actionCopy = layoutMenu.FindViewById<ImageButton>(Resource.Id.actionCopy);
                actionPaste = layoutMenu.FindViewById<ImageButton>(Resource.Id.actionPaste);

                var copylabel = layoutMenu.FindViewById<TextView>(Resource.Id.lblCopy);
                copylabel.SetText(masterView.ViewModel.LblCopyButton, TextView.BufferType.Normal);

                var pasteLabel = layoutMenu.FindViewById<TextView>(Resource.Id.lblPaste);
                pasteLabel.SetText(masterView.ViewModel.LblPasteButton, TextView.BufferType.Normal);

                var deleteLabel = layoutMenu.FindViewById<TextView>(Resource.Id.lblDelete);
                deleteLabel.SetText(masterView.ViewModel.LblDeleteButton, TextView.BufferType.Normal);

                deleteLayout = layoutMenu.FindViewById<LinearLayout>(Resource.Id.DeleteButtonLayout);
                copyLayout = layoutMenu.FindViewById<LinearLayout>(Resource.Id.CopyButtonLayout);
                pasteLayout = layoutMenu.FindViewById<LinearLayout>(Resource.Id.PasteButtonLayout);

                // Each button runs its command on the item stored when the popup opened, then
                // closes the menu.
                actionDelete.Click += (bs, bargs) =>
                 {
                     masterView.ViewModel.DeleteDeviceCommand.Execute(itemViewModel);
                     menu.Dismiss();
                 };

                actionCopy.Click += (cs, cargs) =>
                 {
                     masterView.ViewModel.CopyDeviceCommand.Execute(itemViewModel);
                     menu.Dismiss();
                 };

                actionPaste.Click += (ds, dargs) =>
                 {
                     masterView.ViewModel.PasteDeviceCommand.Execute(itemViewModel);
                     menu.Dismiss();
                 };
            }

            return view;
        }

        public void ShowAllButtonsPopupMenu(bool Visible)
        {
            if (Visible)
            {
                actionCopy.Visibility = ViewStates.Visible;
                actionDelete.Visibility = ViewStates.Visible;
                copyLayout.Visibility = ViewStates.Visible;
                deleteLayout.Visibility = ViewStates.Visible;
            }
            else
            {
                actionCopy.Visibility = ViewStates.Gone;
                actionDelete.Visibility = ViewStates.Gone;
                copyLayout.Visibility = ViewStates.Gone;
                deleteLayout.Visibility = ViewStates.Gone;
            }

            // Showing or hiding buttons changes the menu's size, so it is measured again and the
            // popup is resized to match.
            layoutMenu.Measure(View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified), View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
            menu.Width = layoutMenu.MeasuredWidth;
            menu.Height = layoutMenu.MeasuredHeight;
        }
    }
}
