// Stand-in for MvvmCross's MvxViewModel: the base view model with empty lifecycle steps.
using System.Threading.Tasks;

namespace MvvmCross.ViewModels
{
    public abstract class MvxViewModel : MvxNotifyPropertyChanged, IMvxViewModel
    {
        /// <summary>
        /// The running or finished Initialize() of this view model, set by the navigation service.
        /// </summary>
        public Task InitializeTask { get; set; }

        public virtual void ViewCreated()
        {
        }

        public virtual void ViewAppearing()
        {
        }

        public virtual void ViewDisappeared()
        {
        }

        public virtual void ViewDestroy(bool viewFinishing = true)
        {
        }

        public virtual Task Initialize()
        {
            return Task.CompletedTask;
        }
    }
}
