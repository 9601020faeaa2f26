/*
 * Turns a click on any view it is attached to into the selection command of the one chooser item
 * it was built with. The clicked view itself is not read.
 */
using Android.Views;
using dorvefen.viewmodels.Helpers;
using dorvefen.viewmodels.Sites.SiteRootChooser;
using MvvmCross.Platforms.Android.Binding.Views;
using System;
using static Android.Graphics.Drawables.PaintDrawable;

namespace dorvefen.android.client.GesturesListener
{
    internal class ChooserClickListener : Java.Lang.Object, View.IOnClickListener
    {
        /// <summary>
        /// Fixed at construction, so each item row needs its own listener instance.
        /// </summary>
        private readonly SiteRootChooserItemViewModel itemViewModel;

        public ChooserClickListener(SiteRootChooserItemViewModel itemViewModel)
        {
            this.itemViewModel = itemViewModel;
        }
        public void OnClick(View v)
        {
            itemViewModel.SelectedCommand.Execute();
        }
    }
}
