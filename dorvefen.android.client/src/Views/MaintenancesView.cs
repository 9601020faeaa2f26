/*
 * Maintenances tab fragment placed in the device detail host's tab layout and view pager. It
 * inflates the device maintenances layout with bindings to its view model and returns it,
 * discarding the view from the base call.
 */
using Android.OS;
using Android.Runtime;
using Android.Views;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Devices.Maintenance;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Presenters.Attributes;
using MvvmCross.Platforms.Android.Views.Fragments;

namespace dorvefen.android.client.Views
{
    [MvxTabLayoutPresentation(TabLayoutResourceId = Resource.Id.device_detail_bottom_tabs, ViewPagerResourceId = Resource.Id.deviceDetailMainViewPager, ActivityHostViewModelType = typeof(DeviceDetailViewModel))]
    [Register("MaintenancesView")]
    public class MaintenancesView : MvxFragment<MaintenancesViewModel>
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            return this.BindingInflate(Resource.Layout.DeviceMaintenancesView, null);
        }
    }
}
