// Stand-in for MvvmCross's MvxAsyncCommand and MvxAsyncCommand<T>: commands running a Task, one run at a time unless allowed.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MvvmCross.Commands
{
    public abstract class MvxAsyncCommandBase : MvxCommandBase
    {
        private readonly bool allowConcurrentExecutions;
        private int running;

        protected MvxAsyncCommandBase(bool allowConcurrentExecutions)
        {
            this.allowConcurrentExecutions = allowConcurrentExecutions;
        }

        public bool IsRunning => running > 0;

        protected bool CanStart(bool canExecute)
        {
            return canExecute && (allowConcurrentExecutions || !IsRunning);
        }

        /// <summary>
        /// execute takes no cancellation token and the command has no Cancel method, whereas
        /// MvvmCross's async commands pass a token that their Cancel method trips.
        /// </summary>
        protected async Task Run(bool canExecute, Func<Task> execute)
        {
            if (!canExecute)
            {
                return;
            }

            if (allowConcurrentExecutions)
            {
                Interlocked.Increment(ref running);
            }
            else if (Interlocked.CompareExchange(ref running, 1, 0) != 0)
            {
                return;
            }

            RaiseCanExecuteChanged();
            try
            {
                await execute();
            }
            finally
            {
                Interlocked.Decrement(ref running);
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Execute as a view calls it: the task runs on, and a failure is written to the error output.
        /// </summary>
        protected static void FireAndForget(Task task)
        {
            task.ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    public class MvxAsyncCommand : MvxAsyncCommandBase, IMvxAsyncCommand
    {
        private readonly Func<Task> execute;
        private readonly Func<bool> canExecute;

        public MvxAsyncCommand(Func<Task> execute, Func<bool> canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return CanStart(canExecute == null || canExecute());
        }

        public Task ExecuteAsync(object parameter = null)
        {
            return Run(canExecute == null || canExecute(), execute);
        }

        public void Execute(object parameter)
        {
            FireAndForget(ExecuteAsync(parameter));
        }

        public void Execute()
        {
            Execute(null);
        }
    }

    public class MvxAsyncCommand<T> : MvxAsyncCommandBase, IMvxAsyncCommand<T>
    {
        private readonly Func<T, Task> execute;
        private readonly Func<T, bool> canExecute;

        public MvxAsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute = null, bool allowConcurrentExecutions = false)
            : base(allowConcurrentExecutions)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(T parameter)
        {
            return CanStart(canExecute == null || canExecute(parameter));
        }

        public bool CanExecute(object parameter)
        {
            return CanExecute(Cast<T>(parameter));
        }

        public Task ExecuteAsync(T parameter)
        {
            return Run(canExecute == null || canExecute(parameter), () => execute(parameter));
        }

        public void Execute(T parameter)
        {
            FireAndForget(ExecuteAsync(parameter));
        }

        public void Execute(object parameter)
        {
            Execute(Cast<T>(parameter));
        }

        public void Execute()
        {
            Execute(default(T));
        }
    }
}
