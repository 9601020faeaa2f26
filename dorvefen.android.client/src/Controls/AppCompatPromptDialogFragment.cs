/*
 * Overrides prompt dialog creation so that ApplicationPromptBuilder builds the dialog from the
 * fragment's AppCompatActivity and the given prompt config.
 */
namespace dorvefen.android.client.Controls
{
    using Acr.UserDialogs; 
    using Acr.UserDialogs.Builders;
    using Acr.UserDialogs.Fragments;
    using Android.App;

    public class AppCompatPromptDialogFragment : PromptAppCompatDialogFragment
    {
        protected override Dialog CreateDialog(PromptConfig config)
        {
            var builder = new ApplicationPromptBuilder();
            return builder.Build(AppCompatActivity, config);
        }
    }
}
