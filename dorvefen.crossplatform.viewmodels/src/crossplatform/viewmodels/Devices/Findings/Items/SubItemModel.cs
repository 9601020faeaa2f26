using MvvmCross.ViewModels;

namespace dorvefen.crossplatform.viewmodels.Devices.Findings.Items
{
    /// <summary>
    /// Pairs a stored entity with its display text; Title is only what is shown and is not written
    /// back to BaseItem.
    /// </summary>
    public class SubItemModel<T> : MvxViewModel
    {
        /// <summary>
        /// Gets the base item.
        /// </summary>
        public T BaseItem { get; private set; }

        /// <summary>
        /// Gets the title.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Sets the model.
        /// </summary>
        public void Initialize(T baseItem, string title)
        {
            BaseItem = baseItem;
            Title = title;
        }

        /// <summary>
        /// Sets the title.
        /// </summary>
        public void UpdateTitle(string title)
        {
            Title = title;
            RaisePropertyChanged("Title");
        }
    }
}
