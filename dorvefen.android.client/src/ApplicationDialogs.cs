/*
 * Adapts the user-dialog service on Android: dialogs are built and shown as non-cancelable on the
 * UI thread, toasts fall back to a short native toast, and prompts use an AppCompat dialog
 * fragment when the top activity allows it, otherwise a custom builder shown through Show. Each
 * call returns a disposable that undoes what it showed.
 */
using System;
using Android.App;
using Acr.UserDialogs;
using Acr.UserDialogs.Builders;
using AndroidX.AppCompat.App;
using dorvefen.android.client.Controls;

namespace dorvefen.android.client
{
	public class ApplicationDialogs : UserDialogsImpl
	{

		public ApplicationDialogs(Func<Activity> getTopActivity) : base(getTopActivity)
		{
		}
		
		protected override IDisposable Show(Activity activity, Func<Dialog> dialogBuilder)
		{
			Dialog dialog = null;
			
			activity.SafeRunOnUi(() =>
			{
				dialog = dialogBuilder();
				dialog.SetCancelable(false); // required to prevent back button dismissing alert
				dialog.Show();
			});

			// The dialog is only set once the UI callback has run, so if this is disposed before
			// then, the null check skips dismissal.
			return new DisposableAction(() => { dialog?.SafeRunOnUi(dialog.Dismiss); });
		}

		protected override IDisposable ToastFallback(Activity activity, ToastConfig cfg)
		{
			if (activity is null)
				return new DisposableAction(() => { });

			var toast = Android.Widget.Toast.MakeText(activity, cfg.Message, Android.Widget.ToastLength.Short);
			toast.Show();
			
			return new DisposableAction(() =>
			{
				toast.Cancel();
				toast.Dispose();
			});
		}
		
		public override IDisposable Prompt(PromptConfig config)
		{
			var activity = TopActivityFunc();
			
			if (activity is AppCompatActivity appCompatActivity)
			{
				return ShowDialog<AppCompatPromptDialogFragment, PromptConfig>(appCompatActivity, config);
			}

			return Show(activity, () => new ApplicationPromptBuilder().Build(activity, config));
		}
		
	}
}
