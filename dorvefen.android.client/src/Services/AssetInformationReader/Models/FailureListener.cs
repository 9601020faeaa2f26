using System;
using Android.Gms.Tasks;

namespace dorvefen.android.client.Services.AssetInformationReader.Models
{
    /// <summary>
    /// Adapts a .NET delegate to the Play Services failure listener, which must be a Java object.
    /// </summary>
    public class FailureListener : Java.Lang.Object, IOnFailureListener
    {
        private readonly Action<Java.Lang.Exception> FailureAction;
        public FailureListener(Action<Java.Lang.Exception> failureAction)
        {
            FailureAction = failureAction;
        }

        public void OnFailure(Java.Lang.Exception e)
        {
            FailureAction?.Invoke(e);
        }
    }
}
