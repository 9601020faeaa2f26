/*
 * Pairs an item of any type with the label shown for it.
 */
using MvvmCross.ViewModels;

namespace dorvefen.crossplatform.viewmodels.Selection
{
    public class SelectionItemViewModel<T>
    {
        public T Item { get; set; }
        public string DisplayedLabel { get; set; }
    }
}
