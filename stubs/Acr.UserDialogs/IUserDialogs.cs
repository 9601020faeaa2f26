// Stand-in for Acr.UserDialogs' dialog interface and its config and result types: the calls the view models make.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
    }

    public interface IProgressDialog : IDisposable
    {
        string Title { get; set; }

        void Hide();
    }

    public class PromptConfig
    {
        public string Title { get; set; }

        public string OkText { get; set; }

        public string CancelText { get; set; }

        public string Placeholder { get; set; }

        public string Text { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string value)
        {
            Ok = ok;
            Value = value;
        }

        public bool Ok { get; }

        public string Value { get; }
    }

    public interface IUserDialogs
    {
        IProgressDialog Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true, MaskType? maskType = null);

        IDisposable Toast(string title, TimeSpan? dismissTimer = null);

        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);

        /// <summary>
        /// Answers the chosen button's text; the cancel text when cancelled.
        /// </summary>
        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);

        Task<PromptResult> PromptAsync(PromptConfig config, CancellationToken? cancelToken = null);
    }

    public static class UserDialogs
    {
        private static IUserDialogs instance;

        /// <summary>
        /// Set by the host at start, as the phone's splash screen does.
        /// </summary>
        public static IUserDialogs Instance
        {
            get { return instance ?? throw new InvalidOperationException("UserDialogs.Instance has not been set by the host"); }
            set { instance = value; }
        }
    }
}
