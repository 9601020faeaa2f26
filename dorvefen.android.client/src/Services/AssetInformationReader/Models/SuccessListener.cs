/*
 * Adapts a C# callback into a Play Services task success listener. OnSuccess passes the task's
 * result to the action given at construction, and does nothing when that action is null.
 */
using System;
using Android.Gms.Tasks;

namespace dorvefen.android.client.Services.AssetInformationReader.Models
{
    public class SuccessListener : Java.Lang.Object, IOnSuccessListener
    {
        private readonly Action<Java.Lang.Object> SuccessAction;
        public SuccessListener(Action<Java.Lang.Object> successAction)
        {
            SuccessAction = successAction;
        }

        public void OnSuccess(Java.Lang.Object result)
        {
            SuccessAction?.Invoke(result);
        }
    }
}
