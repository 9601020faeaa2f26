/*
 * Adds a typed navigation parameter to the shared identity view model; MvvmCross stores it through
 * Prepare for subclasses to read.
 */
using MvvmCross.ViewModels;

namespace dorvefen.crossplatform.viewmodels.Identification
{
    public class BaseIdentityViewModel<TParam> : dorvefen.viewmodels.BaseIdentityViewModel, IMvxViewModel<TParam>
    {
        protected TParam parameter;

        protected BaseIdentityViewModel() { }

        public void Prepare(TParam parameter)
        {
            this.parameter = parameter;
        }
    }
}
