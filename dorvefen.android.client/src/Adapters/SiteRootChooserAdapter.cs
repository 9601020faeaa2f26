/*
 * Lists the site tree as rows indented by level, each with an image switcher for the selection
 * icon. GetView binds the row through the base adapter, gives its device layout a click listener
 * for that row's item, and sets the icon area's left margin to 20 times the level, so level 3
 * gives 60. The adapter also serves as the switcher's factory, creating plain image views in the
 * main view's context.
 */
using Android.Views;
using Android.Widget;
using dorvefen.android.client.GesturesListener;
using dorvefen.android.client.Views;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;

namespace dorvefen.android.client.Adapters
{
    class SiteRootChooserAdapter : MvxAdapter, ViewSwitcher.IViewFactory
    {
        private readonly SiteRootChooserView mainView;

        public SiteRootChooserAdapter(SiteRootChooserView mainView, IMvxAndroidBindingContext bindingContext)
            : base(mainView, bindingContext)
        {
            this.mainView = mainView;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = base.GetView(position, convertView, parent);
            var siteRootItemViewModel = mainView.ViewModel.Devices[position];

            var relativeLayoutIcons = view.FindViewById<RelativeLayout>(Resource.Id.rlChooserIcon);
            var relativeLayout = view.FindViewById<RelativeLayout>(Resource.Id.rDevice);
            var imageSwitcher = view.FindViewById<ImageSwitcher>(Resource.Id.iSelectedSite);

            relativeLayout.SetOnClickListener(new ChooserClickListener(siteRootItemViewModel));

            // SetFactory adds two children made by MakeView, so it runs only on a switcher that
            // has none yet, not on a recycled one.
            if (imageSwitcher.ChildCount == 0)
            {
                imageSwitcher.SetFactory(this);
            }

            var localParams = new RelativeLayout.LayoutParams(RelativeLayout.LayoutParams.MatchParent,
                RelativeLayout.LayoutParams.MatchParent)
            { LeftMargin = siteRootItemViewModel.Level * 20 };
            relativeLayoutIcons.LayoutParameters = localParams;
            return view;
        }

        public View MakeView()
        {
            return new ImageView(mainView);
        }
    }
}
