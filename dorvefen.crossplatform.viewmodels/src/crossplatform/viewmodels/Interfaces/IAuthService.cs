/*
 * Starts an authentication flow and reports its result through Xamarin.Auth completion and error
 * handlers.
 */
using System;
using Xamarin.Auth;

namespace dorvefen.crossplatform.viewmodels.Interfaces
{
    public interface IAuthService
    {
        void Authenticate(EventHandler<AuthenticatorCompletedEventArgs> onCompleted, EventHandler<AuthenticatorErrorEventArgs> onError);
    }
}
