using Android.Views;
using Android.Widget;
using dorvefen.android.client.Views;
using MvvmCross.Platforms.Android.Binding.BindingContext;
using MvvmCross.Platforms.Android.Binding.Views;

namespace dorvefen.android.client.Adapters
{
    /// <summary>
    /// Shows findings whose checkbox text is cut to two lines until the item is opened.
    /// </summary>
    public class FindingAdapter : MvxAdapter
    {
        private readonly FindingsView mainView;

        public FindingAdapter(FindingsView mainView, IMvxAndroidBindingContext bindingContext)
            : base(mainView.Context, bindingContext)
        {
            this.mainView = mainView;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = base.GetView(position, convertView, parent);
            // Reads the view model list directly, so position must match Findings index for index.
            var itemViewModel = mainView.ViewModel.Findings[position];

            ExpandMaxLines(view, itemViewModel);
            // Re-applies the line limit on toggle; this assumes the toggle changes FindingOpened
            // first. The handler is added once, when the view is new; the tag tells it which
            // finding a recycled view shows now.
            var toggle = view.FindViewById<ToggleButton>(Resource.Id.btnToggleExpand);
            if (toggle.Tag == null) toggle.Click += (o, e) =>
            {
                ExpandMaxLines(view, mainView.ViewModel.Findings[(int)toggle.Tag]);
            };
            toggle.Tag = position;
            return view;
        }

        private static void ExpandMaxLines(View view, dorvefen.crossplatform.viewmodels.Devices.Findings.Items.FindingItemViewModel itemViewModel)
        {
            view.FindViewById<CheckBox>(Resource.Id.chkEnabled)
                .SetMaxLines(itemViewModel.FindingOpened ? int.MaxValue : 2);
        }
    }
}
