// Stand-in for a phone's dialogs, for tests and runs: prints and records each message, answers from queues a test fills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    /// <summary>
    /// Every dialog, toast and loading title is written to the output and added to Messages.
    /// Unanswered questions take the default: a confirm says OK, a prompt and an action sheet are cancelled.
    /// An action sheet answer is a button text; null cancels. A prompt answer is the text typed; null cancels.
    /// </summary>
    public class ScriptedUserDialogs : IUserDialogs
    {
        private readonly TextWriter output;

        public ScriptedUserDialogs(TextWriter output = null)
        {
            this.output = output;
        }

        public List<string> Messages { get; } = new List<string>();

        public Queue<bool> ConfirmAnswers { get; } = new Queue<bool>();

        public Queue<string> PromptAnswers { get; } = new Queue<string>();

        public Queue<string> ActionSheetAnswers { get; } = new Queue<string>();

        /// <summary>
        /// onCancel, cancelText and maskType are ignored, so nothing can cancel this loading
        /// dialog, whereas Acr.UserDialogs can show a cancel button that calls onCancel.
        /// </summary>
        public IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null)
        {
            var dialog = new ProgressDialog(this, title);
            if (show)
            {
                dialog.Show();
            }

            return dialog;
        }

        public IDisposable Toast(string title, TimeSpan? dismissTimer = null)
        {
            Record($"Toast: {title}");
            // The returned toast does nothing when disposed, whereas in Acr.UserDialogs disposing
            // it dismisses the toast.
            return new ShownToast();
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null)
        {
            Record($"Alert: {title} - {message}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// cancelToken is ignored by every dialog here, whereas Acr.UserDialogs closes a dialog
        /// when its token is cancelled.
        /// </summary>
        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            var answer = Next(ConfirmAnswers, true);
            Record($"Confirm: {title} - {message} -> {(answer ? okText ?? "OK" : cancelText ?? "Cancel")}");
            return Task.FromResult(answer);
        }

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var answer = Next(ActionSheetAnswers, null) ?? cancel;
            Record($"ActionSheet: {title} [{string.Join(" | ", buttons ?? new string[0])}] -> {answer}");
            return Task.FromResult(answer);
        }

        public Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null)
        {
            var answer = Next(PromptAnswers, null);
            Record($"Prompt: {config.Title} -> {answer ?? config.CancelText ?? "Cancel"}");
            return Task.FromResult(answer == null ? new PromptResult(false, config.Text) : new PromptResult(true, answer));
        }

        private T Next<T>(Queue<T> answers, T defaultAnswer)
        {
            lock (Messages)
            {
                return answers.Count > 0 ? answers.Dequeue() : defaultAnswer;
            }
        }

        private void Record(string message)
        {
            lock (Messages)
            {
                Messages.Add(message);
                (output ?? Console.Out).WriteLine(message);
            }
        }

        private class ShownToast : IDisposable
        {
            public void Dispose()
            {
            }
        }

        private class ProgressDialog : IProgressDialog
        {
            private readonly ScriptedUserDialogs owner;
            private string title;

            public ProgressDialog(ScriptedUserDialogs owner, string title)
            {
                this.owner = owner;
                this.title = title;
            }

            public string Title
            {
                get => title;
                set
                {
                    title = value;
                    if (IsShowing)
                    {
                        owner.Record($"Loading: {value}");
                    }
                }
            }

            public bool IsShowing { get; private set; }

            public void Show()
            {
                IsShowing = true;
                owner.Record($"Loading: {title}");
            }

            public void Hide()
            {
                IsShowing = false;
            }

            public void Dispose()
            {
                Hide();
            }
        }
    }
}
