/*
 * Value holder for a chooser item's image path, selection flag and refresh flag.
 */
using MvvmCross.ViewModels;

namespace dorvefen.crossplatform.viewmodels.Sites.SiteRootChooser
{
    public struct SiteRootChooserItemState
    {
        public string DeviceTypeCodeImagePath { get; set; }
        public bool IsSelected { get; set; }
        public bool IsRefreshing { get; set; }
    }
}
