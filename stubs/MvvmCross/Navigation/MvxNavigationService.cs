// Stand-in for MvvmCross's navigation service and view presenter: builds view models through the IoC,
// runs their start steps and the lifecycle calls a shown view makes, and keeps the stack of shown screens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Navigation.EventArguments;
using MvvmCross.ViewModels;

namespace MvvmCross.Navigation
{
    public class MvxNavigationService : IMvxNavigationService
    {
        private readonly List<IMvxViewModel> stack = new List<IMvxViewModel>();
        private readonly Dictionary<IMvxViewModel, List<IMvxViewModel>> parts = new Dictionary<IMvxViewModel, List<IMvxViewModel>>();
        private readonly Dictionary<IMvxViewModel, TaskCompletionSource<bool>> closeSignals = new Dictionary<IMvxViewModel, TaskCompletionSource<bool>>();

        public event AfterCloseEventHandler AfterClose;

        /// <summary>
        /// Raised when a view model is shown, after its Initialize() and before its view lifecycle calls.
        /// </summary>
        public event Action<IMvxViewModel> Shown;

        /// <summary>
        /// The shown screens, bottom first; a view model shown with a presentation bundle (a tab) is a
        /// part of the screen under it and is not in this list.
        /// </summary>
        public IReadOnlyList<IMvxViewModel> ShownViewModels
        {
            get
            {
                lock (stack)
                {
                    return stack.ToList();
                }
            }
        }

        public IMvxViewModel CurrentViewModel
        {
            get
            {
                lock (stack)
                {
                    return stack.LastOrDefault();
                }
            }
        }

        private IMvxIoCProvider IoC => Mvx.IoCProvider;

        public Task<bool> Navigate(Type viewModelType, IMvxBundle presentationBundle = null)
        {
            return Show((IMvxViewModel)IoC.IoCConstruct(viewModelType), presentationBundle, null);
        }

        public Task<bool> Navigate(IMvxViewModel viewModel, IMvxBundle presentationBundle = null)
        {
            return Show(viewModel, presentationBundle, null);
        }

        public Task<bool> Navigate<TViewModel>(IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel
        {
            return Navigate(typeof(TViewModel), presentationBundle);
        }

        public Task<bool> Navigate<TViewModel, TParameter>(TParameter param, IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel<TParameter>
        {
            var viewModel = (TViewModel)IoC.IoCConstruct(typeof(TViewModel));
            return Show(viewModel, presentationBundle, () => viewModel.Prepare(param));
        }

        /// <summary>
        /// Completes when the view model is closed: with the result it was closed with, or default.
        /// </summary>
        public async Task<TResult> Navigate<TViewModel, TParameter, TResult>(TParameter param, IMvxBundle presentationBundle = null) where TViewModel : IMvxViewModel<TParameter, TResult>
        {
            var viewModel = (TViewModel)IoC.IoCConstruct(typeof(TViewModel));
            var resultSource = new TaskCompletionSource<object>();
            viewModel.CloseCompletionSource = resultSource;
            var closed = new TaskCompletionSource<bool>();
            lock (stack)
            {
                closeSignals[viewModel] = closed;
            }

            await Show(viewModel, presentationBundle, () => viewModel.Prepare(param));
            await closed.Task;

            return resultSource.Task.Status == TaskStatus.RanToCompletion && resultSource.Task.Result is TResult result ? result : default(TResult);
        }

        public Task<bool> Close<TResult>(IMvxViewModelResult<TResult> viewModel, TResult result)
        {
            viewModel.CloseCompletionSource?.TrySetResult(result);
            return Close(viewModel);
        }

        /// <summary>
        /// Closes the view model and the parts shown in it; the screen below, if it was hidden by it,
        /// appears again. False when the view model is not shown.
        /// </summary>
        public Task<bool> Close(IMvxViewModel viewModel)
        {
            var closing = new List<IMvxViewModel> { viewModel };
            IMvxViewModel revealed = null;
            lock (stack)
            {
                var index = stack.IndexOf(viewModel);
                if (index >= 0)
                {
                    stack.RemoveAt(index);
                    if (index == stack.Count)
                    {
                        revealed = stack.LastOrDefault();
                    }
                }
                else if (!parts.Values.Any(p => p.Remove(viewModel)))
                {
                    return Task.FromResult(false);
                }

                if (parts.TryGetValue(viewModel, out var children))
                {
                    closing.AddRange(children);
                    parts.Remove(viewModel);
                }
            }

            foreach (var closed in closing)
            {
                closed.ViewDisappeared();
                closed.ViewDestroy(true);
            }

            if (revealed != null)
            {
                foreach (var shown in WithParts(revealed))
                {
                    shown.ViewAppearing();
                }
            }

            foreach (var closed in closing)
            {
                AfterClose?.Invoke(this, new MvxNavigateEventArgs(closed));
                TaskCompletionSource<bool> signal;
                lock (stack)
                {
                    if (closeSignals.TryGetValue(closed, out signal))
                    {
                        closeSignals.Remove(closed);
                    }
                }

                signal?.TrySetResult(true);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Init() (the older start method), the parameter, Initialize(); then the view's calls.
        /// A view model shown with a presentation bundle becomes a part (tab) of the current screen.
        /// </summary>
        private async Task<bool> Show(IMvxViewModel viewModel, IMvxBundle presentationBundle, Action prepareWithParameter)
        {
            CallInit(viewModel);
            prepareWithParameter?.Invoke();

            IMvxViewModel hidden = null;
            lock (stack)
            {
                var top = stack.LastOrDefault();
                if (presentationBundle != null && top != null)
                {
                    if (!parts.TryGetValue(top, out var list))
                    {
                        parts[top] = list = new List<IMvxViewModel>();
                    }

                    list.Add(viewModel);
                }
                else
                {
                    hidden = top;
                    stack.Add(viewModel);
                }
            }

            if (hidden != null)
            {
                foreach (var hiding in WithParts(hidden))
                {
                    hiding.ViewDisappeared();
                }
            }

            var initialize = viewModel.Initialize();
            if (viewModel is MvxViewModel mvxViewModel)
            {
                mvxViewModel.InitializeTask = initialize;
            }

            try
            {
                await initialize;
            }
            catch (Exception ex)
            {
                // As on a phone, a failed Initialize does not stop the screen from showing; it is logged
                // and stays readable in InitializeTask.
                if (IoC.TryResolve<IMvxLog>(out var log))
                {
                    log.Error(ex, $"Initialize of {viewModel.GetType().Name} failed");
                }
                else
                {
                    Console.Error.WriteLine($"Initialize of {viewModel.GetType().Name} failed: {ex}");
                }
            }

            Shown?.Invoke(viewModel);
            viewModel.ViewCreated();
            viewModel.ViewAppearing();
            return true;
        }

        private List<IMvxViewModel> WithParts(IMvxViewModel viewModel)
        {
            lock (stack)
            {
                var all = new List<IMvxViewModel> { viewModel };
                if (parts.TryGetValue(viewModel, out var children))
                {
                    all.AddRange(children);
                }

                return all;
            }
        }

        private static void CallInit(IMvxViewModel viewModel)
        {
            var init = viewModel.GetType().GetMethod("Init", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            try
            {
                init?.Invoke(viewModel, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }
    }
}
