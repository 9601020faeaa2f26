/*
 * Findings tab fragment shown inside the device detail host's tab layout and view pager. It
 * inflates the findings layout with bindings and gives its list a FindingAdapter built on this
 * fragment's binding context, so list items bind against the findings view model.
 */
using Acr.UserDialogs;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using dorvefen.android.client.Adapters;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Findings;
using MvvmCross.Base;
using MvvmCross.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Platforms.Android.Views.Fragments;

namespace dorvefen.android.client.Views
{
    [MvxTabLayoutPresentation(TabLayoutResourceId = Resource.Id.device_detail_bottom_tabs, ViewPagerResourceId = Resource.Id.deviceDetailMainViewPager, ActivityHostViewModelType = typeof(DeviceDetailViewModel))]
    [Register("FindingsView")]
    public class FindingsView : MvxFragment<FindingsViewModel>
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            // The view returned by the base call is discarded. The bound layout is inflated
            // without a parent, and the returned view is attached by the caller.
            View view = this.BindingInflate(Resource.Layout.HomeScreenFindingsView, null);

            view.FindViewById<MvxListView>(Resource.Id.list_findings).Adapter = new FindingAdapter(this, (IMvxAndroidBindingContext)BindingContext);

            return view;

        }
    }
}
