// Stand-in for MvvmCross's MvxObservableCollection: an ObservableCollection with the range calls the view models make.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace MvvmCross.ViewModels
{
    public class MvxObservableCollection<T> : ObservableCollection<T>
    {
        public MvxObservableCollection()
        {
        }

        public void AddRange(IEnumerable<T> items)
        {
            ChangeItems(() =>
            {
                foreach (var item in items.ToList())
                {
                    Items.Add(item);
                }
            });
        }

        public void ReplaceWith(IEnumerable<T> items)
        {
            ChangeItems(() =>
            {
                var newItems = items.ToList();
                Items.Clear();
                foreach (var item in newItems)
                {
                    Items.Add(item);
                }
            });
        }

        /// <summary>
        /// Removes oldSize items from firstIndex and puts the given items in their place.
        /// </summary>
        public void ReplaceRange(IEnumerable<T> items, int firstIndex, int oldSize)
        {
            ChangeItems(() =>
            {
                var newItems = items.ToList();
                for (int i = 0; i < oldSize; i++)
                {
                    Items.RemoveAt(firstIndex);
                }

                for (int i = 0; i < newItems.Count; i++)
                {
                    Items.Insert(firstIndex + i, newItems[i]);
                }
            });
        }

        public void RemoveItems(IEnumerable<T> items)
        {
            ChangeItems(() =>
            {
                foreach (var item in items.ToList())
                {
                    Items.Remove(item);
                }
            });
        }

        /// <summary>
        /// Changes the items in one go and raises a single reset notification.
        /// </summary>
        private void ChangeItems(System.Action change)
        {
            CheckReentrancy();
            change();
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
