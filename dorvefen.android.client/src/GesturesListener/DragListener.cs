/*
 * Reorders a site tree by drag and drop. Each row gets its own listener, tied to that row's item.
 * A touch going down on a row's handle saves the item's id in the view model as the dragged id and
 * starts a drag whose shadow is drawn from the target layout. While the drag moves, each row it
 * enters is nudged left, and hovering near the top or bottom edge of the list scrolls it. A drop
 * reads the id of the row beneath and sends the dragged and dropped ids to the view model's drop
 * command. A plain click opens the device detail for the row's item.
 */
using System;
using Android.Views;
using Android.Widget;
using dorvefen.viewmodels.Helpers;
using dorvefen.viewmodels.Sites;
using MvvmCross.Platforms.Android.Binding.Views;
using AndroidX.Core.View;
using dorvefen.android.client.Views;
using Android.Graphics;
using Android.OS;
using Android.Content;

namespace dorvefen.android.client.GesturesListener
{
    internal class DragListener : Java.Lang.Object, View.IOnDragListener, View.IOnClickListener, View.IOnTouchListener
    {
        private readonly DragDropHelper dragDropHelper;
        private readonly SiteArborescenceView masterView;
        private readonly SiteArborescenceItemViewModel itemViewModel;
        private readonly MvxListView list;
        private int positionOfDraggedItem;
        /// <summary>
        /// Records that the Entered step moved this row's margin, so the end of the drag restores
        /// it exactly once.
        /// </summary>
        private bool isEntered;
        private readonly RelativeLayout target;
        public DragListener(DragDropHelper helper, SiteArborescenceView view, SiteArborescenceItemViewModel itemViewModel, MvxListView list, RelativeLayout target)
        {
            dragDropHelper = helper;
            masterView = view;
            this.itemViewModel = itemViewModel;
            this.list = list;
            this.target = target;
        }

        public bool OnDrag(View v, DragEvent e)
        {
            switch (e.Action)
            {
                case DragAction.Entered:
                    // Rows at level 0 never move. Other rows shift 10 pixels left while the drag
                    // is over them, and the exit or end of the drag adds the 10 back.
                    if (itemViewModel.Level != 0)
                    {
                        RelativeLayout.LayoutParams layoutParameters = (RelativeLayout.LayoutParams)v.LayoutParameters;
                        layoutParameters.LeftMargin -= 10;

                        v.LayoutParameters = layoutParameters;

                        isEntered = true;
                    }
                    return false;
                case DragAction.Exited:
                    if (itemViewModel.Level != 0)
                    {
                        RelativeLayout.LayoutParams exitedlayoutParameters = (RelativeLayout.LayoutParams)v.LayoutParameters;
                        exitedlayoutParameters.LeftMargin += 10;

                        v.LayoutParameters = exitedlayoutParameters;

                        // Clearing the flag here stops the end of the drag from adding the margin
                        // back a second time.
                        isEntered = false;
                    }
                    return true;
                case DragAction.Location:
                    if (positionOfDraggedItem == -1)
                    {
                        // Get position of the dragged item
                        positionOfDraggedItem = list.GetPositionForView(v);
                    }

                    var itemAtPosition = list.GetPositionForView(v);
                    var lastItemVisible = list.LastVisiblePosition;
                    var firstItemVisible = list.FirstVisiblePosition;

                    // GetPositionForView returns -1 for a view that is not in the list, and such
                    // rows never cause scrolling.
                    if (itemAtPosition != -1)
                    {
                        if (itemAtPosition != positionOfDraggedItem)
                        {
                            // Scroll if needed

                            if (itemAtPosition == lastItemVisible - 1 || itemAtPosition == lastItemVisible || itemAtPosition == lastItemVisible + 1)
                            {
                                list.SmoothScrollToPosition(lastItemVisible + 1);
                                list?.PostInvalidateOnAnimation();
                            }
                            else if (itemAtPosition == firstItemVisible - 1 || itemAtPosition == firstItemVisible + 1 || itemAtPosition == firstItemVisible)
                            {
                                list.SmoothScrollToPosition(firstItemVisible - 1);
                                list?.PostInvalidateOnAnimation();
                            }
                        }
                    }
                    return false;
                case DragAction.Drop:
                    // The dragged id comes from the view model, where the touch handler stored it,
                    // not from the drag event.
                    dragDropHelper.DragId = masterView.ViewModel.DraggedId;

                    var txtView = v.FindViewById<TextView>(Resource.Id.tvTreeViewItemId);
                    // The row's hidden id text must parse as an integer, or int.Parse throws.
                    dragDropHelper.DropId = int.Parse(txtView.Text);

                    // Dropping a row onto itself, or onto a row whose id is 0, does nothing. For
                    // example, dragged id 5 over row 5 runs no command.
                    if (dragDropHelper.DragId != dragDropHelper.DropId 
                        && dragDropHelper.DropId != 0)
                    {
                        masterView.ViewModel.DropCommand.Execute(dragDropHelper);
                    }
                    return true;
                case DragAction.Ended:
                    if (isEntered && itemViewModel.Level != 0)
                    {
                        RelativeLayout.LayoutParams endedLayoutParameters = (RelativeLayout.LayoutParams)v.LayoutParameters;
                        endedLayoutParameters.LeftMargin += 10;

                        v.LayoutParameters = endedLayoutParameters;

                        isEntered = false;
                    }

                    list.PostInvalidateOnAnimation();
                    return true;
                default:
                    return true;
            }
        }

        public void OnClick(View v)
        {
            // The row's own item view model is passed to the command.
            masterView.ViewModel.ShowDeviceDetailCommand.Execute(itemViewModel);
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            // Only the touch that goes down on the handle starts a drag; the later events of that
            // touch, and any other, are left to the row.
            if (e.Action != MotionEventActions.Down)
            {
                return false;
            }

            // Starting a drag needs both the Down check above and the dragged id stored first,
            // because each row's drop handler reads that id from the view model.
            list.PostInvalidateOnAnimation();

            masterView.ViewModel.DraggedId = itemViewModel.Id;

            // The clip carries no data; the dragged item is identified by the view model's
            // DraggedId, and the touched view is passed as the drag's local state.
            var data = ClipData.NewPlainText("", "");
            var shadowBuilder = new CustomShadowBuilder(target);

            // StartDragAndDrop exists from API 24 (N); older devices use the StartDrag call.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
            {
                target.StartDragAndDrop(data, shadowBuilder, v, 0);
            }
            else
            {
                target.StartDrag(data, shadowBuilder, v, 0);
            }

            // The target layout that supplies the shadow is made visible once the drag has been
            // started.
            target.Visibility = ViewStates.Visible;
            return true;
        }
    }

    public class CustomShadowBuilder : View.DragShadowBuilder
    {
        public CustomShadowBuilder(View baseView) : base(baseView)
        {
        }

        /// <summary>
        /// The shadow is twice the base view's size and is held at its centre. For example, a
        /// 100×40 view gives a 200×80 shadow touched at (100, 40).
        /// </summary>
        public override void OnProvideShadowMetrics(Point outShadowSize, Point outShadowTouchPoint)
        {
            outShadowSize.Set(View.Width * 2, View.Height * 2);
            outShadowTouchPoint.Set(outShadowSize.X / 2, outShadowSize.Y / 2);
        }
    }
}
