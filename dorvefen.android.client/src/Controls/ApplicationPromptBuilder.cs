/*
 * Extends the Acr.UserDialogs prompt builder with a private helper that turns dp into device
 * pixels, e.g. 10 dp at density 2.625 is 26.25, which rounds to 26.
 */
using Acr.UserDialogs;
using Acr.UserDialogs.Builders;
using Android.App;

namespace dorvefen.android.client.Controls
{
    using Android.Content;
    using Android.Hardware.Fingerprints;
    using System;
    public class ApplicationPromptBuilder : PromptBuilder
    {

        static int DpToPx(int dp, ContextWrapper context)
        {
            float px = dp * context.Resources.DisplayMetrics.Density;
            return (int)Math.Round(px);
        }
       
    }
}
