// Stand-in for MvvmCross's navigation service interface: the Navigate and Close forms the view models call.
using System;
using System.Threading.Tasks;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;

namespace MvvmCross.Navigation
{
    public delegate void AfterCloseEventHandler(object sender, IMvxNavigateEventArgs e);

    public interface IMvxNavigationService
    {
        event AfterCloseEventHandler AfterClose;

        /// <summary>
        /// These forms take no cancellation token, unlike MvvmCross, whose Navigate calls also
        /// accept one.
        /// </summary>
        Task<bool> Navigate(Type viewModelType, IMvxBundle presentationBundle = null);

        Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null);

        Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel;

        Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel<TParameter>;

        Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel<TParameter, TResult>;

        Task<bool> Close(IMvxViewModel viewModel);

        Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result);
    }
}
