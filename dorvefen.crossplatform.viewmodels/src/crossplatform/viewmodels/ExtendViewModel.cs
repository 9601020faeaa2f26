/*
 * Extends the shared base view model with MvvmCross navigation parameters and results. MvvmCross
 * calls Prepare with the navigation argument, which is kept in the protected parameter field for
 * subclasses to read, and sets CloseCompletionSource so that a caller awaiting a result is
 * released when the view model closes. The two-type-parameter variant also tracks whether the view
 * is visible and can postpone a close until the next ViewAppearing.
 */
using System.Threading.Tasks;
using MvvmCross.ViewModels;

namespace dorvefen.crossplatform.viewmodels
{
    public abstract class ExtendViewModel<TParam> : dorvefen.viewmodels.ExtendViewModel, IMvxViewModel<TParam>
    {
        protected TParam parameter;

        protected ExtendViewModel(bool isLoginView) : base(isLoginView)
        {
        }

        protected ExtendViewModel() : this(false)
        {
        }

        public TaskCompletionSource<object> CloseCompletionSource
        {
            get;
            set;
        }

        public void Prepare(TParam parameter)
        {
            this.parameter = parameter;
        }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            // Cancels only a result task that is still pending, so a caller awaiting it is not
            // left waiting when the view is destroyed.
            if (CloseCompletionSource != null && !CloseCompletionSource.Task.IsCompleted && !CloseCompletionSource.Task.IsFaulted)
                CloseCompletionSource?.TrySetCanceled();

            base.ViewDestroy(viewFinishing);
        }
    }

    public abstract class ExtendViewModel<TParam, TResult> : ExtendViewModel<TParam>, IMvxViewModel<TParam, TResult>
    {
        private bool closeOnViewAppearing;
        private TResult resultForCloseOnViewAppearing;

        protected bool ViewVisible { get; private set; }
        protected ExtendViewModel(bool isLoginView) : base(isLoginView)
        {
        }

        protected ExtendViewModel() : this(false)
        {
        }

        public override void ViewAppearing()
        {
            base.ViewAppearing();

            ViewVisible = true;

            if (closeOnViewAppearing)
            {
                navigationService.Close(this, resultForCloseOnViewAppearing);
            }
        }

        public override void ViewDestroy(bool viewFinishing = true)
        {
            base.ViewDestroy(viewFinishing);

            ViewVisible = false;
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();

            ViewVisible = false;
        }

        /// <summary>
        /// Arms a deferred close: the next ViewAppearing passes this result to
        /// navigationService.Close.
        /// </summary>
        protected void CloseOnViewAppearing(TResult result)
        {
            closeOnViewAppearing = true;
            resultForCloseOnViewAppearing = result;
        }
    }
}
