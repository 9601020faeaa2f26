/*
 * Renders the grid of sites and picks each tile's background. The choice depends on whether the
 * site is temporary and, for temporary sites, whether its diagnostic state is completed. Each
 * GetView also loads a new animator for the vertical dots icon and starts it. It then attaches one
 * SiteItemListeners object, built from the view model and the row position, as the tile's click,
 * long-click and drag listener.
 */
using Android.Animation;
using Android.Views;
using Android.Widget;
using dorvefen.android.client.GesturesListener;
using dorvefen.android.client.Views;
using dorvefen.crossplatform.core.Sites;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;

namespace dorvefen.android.client.Adapters
{
    class SitesGridAdapter : MvxAdapter
    {
        private readonly SitesListView sitesListView;

        public SitesGridAdapter(SitesListView sitesListView, IMvxAndroidBindingContext bindingContext)
            : base(sitesListView, bindingContext)
        {
            this.sitesListView = sitesListView;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = base.GetView(position, convertView, parent);
            var itemViewModel = sitesListView.ViewModel.Sites[position];

            int drawable;
            // Gives three backgrounds: temporary and diagnosed, temporary and not diagnosed, and
            // one shared by every non-temporary site whatever its state.
            if (itemViewModel.IsTemporary)
            {
                if (itemViewModel.DiagnosticState == DiagnosticState.Completed)
                {
                    drawable = Resource.Mipmap.background_login_tdd_diagnosed;
                }
                else
                {
                    drawable = Resource.Mipmap.background_login_tdd_not_diagnosed;
                }
            }
            else
            {
                drawable = Resource.Mipmap.background_login_dd_shape;
            }
            view.FindViewById<RelativeLayout>(Resource.Id.rSiteView).SetBackgroundResource(drawable);

            var animator = AnimatorInflater.LoadAnimator(view.Context, Resource.Animation.site_animator);
            var imageView = view.FindViewById<ImageView>(Resource.Id.ivVerticalDots);
            animator.SetTarget(imageView);
            animator.Start();

            // A new listener replaces the one on a recycled view, so its position matches the row
            // shown now.
            var siteListener = new SiteItemListeners(sitesListView.ViewModel, position);

            view.SetOnClickListener(siteListener);
            view.SetOnLongClickListener(siteListener);
            view.SetOnDragListener(siteListener);
            return view;
        }
    }
}
