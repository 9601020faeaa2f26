/*
 * Per-position listener for a site list item. A click opens that site's detail, and a long click
 * starts a drag carrying the site id and records it in siteId. Drag events compare siteId with the
 * site behind the dragged view: on a match, the listened view is hidden when the drag starts and
 * shown again when it ends.
 */
using Android.OS;
using Android.Views;
using MvvmCross.Platforms.Android.Binding.Views;
using MvvmCross.ViewModels;

namespace dorvefen.android.client.GesturesListener
{
    using viewmodels.Sites;
    using viewmodels.sites;
    internal class SiteItemListeners : Java.Lang.Object, View.IOnDragListener, View.IOnClickListener, View.IOnLongClickListener
    {
        /// <summary>
        /// Holds the id of the site this listener last started dragging, and stays 0 until the
        /// first long click.
        /// </summary>
        private int siteId = 0;
        private readonly SitesListViewModel viewModel;
        private readonly int position;

        public SiteItemListeners(SitesListViewModel viewModel, int position)
        {
            this.viewModel = viewModel;
            this.position = position;
        }

        public void OnClick(View v)
        {
            // The command is skipped when the list no longer has an item at this position, for
            // example after items are removed.
            if (viewModel.Sites.Count > position)
            {
                viewModel.ShowSiteDetailCommand.Execute(viewModel.Sites[position]);
            } 
        }

        public bool OnDrag(View v, DragEvent e)
        {
            switch (e.Action)
            {
                case DragAction.Started:
                    if (e.LocalState is View view && TryGetSiteViewModel(view, out SiteListItemViewModel site) && site.Id == this.siteId)
                    {
                        v.Visibility = ViewStates.Invisible;
                    }
                    // Returning true on Started keeps this view receiving the drag's later events,
                    // including Ended; any other action returns false.
                    return true;
                case DragAction.Ended:
                    if (e.LocalState is View endedView && TryGetSiteViewModel(endedView, out SiteListItemViewModel endedSite) && endedSite.Id == this.siteId)
                    {
                        v.Visibility = ViewStates.Visible;
                    }
                    return true;
                default:
                    return false;
            }
        }
        public bool OnLongClick(View v)
        {
            if (TryGetSiteViewModel(v, out SiteListItemViewModel site))
            {
                var dragData = Android.Content.ClipData.NewPlainText(site.Id.ToString(), site.Id.ToString());
                var shadowBuilder = new View.DragShadowBuilder(v);

                // StartDragAndDrop exists from API 24 onward, and older versions use StartDrag.
                // The view itself is passed as local state, which OnDrag reads back.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
                    v.StartDragAndDrop(dragData, shadowBuilder, v, 0);
                else
                    v.StartDrag(dragData, shadowBuilder, v, 0);

                this.siteId = site.Id;
            }
            return true;
        }

        private bool TryGetSiteViewModel(View v, out SiteListItemViewModel site)
        {
            site = null;
            if (v.Tag is IMvxListItemView listItemView)
                site = listItemView.DataContext as SiteListItemViewModel;
            return site != null;
        }
    }
}
