// Stand-in for Xamarin.Auth's Authenticator base and its event arguments: the Completed and Error events.
using System;

namespace Xamarin.Auth
{
    public class AuthenticatorCompletedEventArgs : EventArgs
    {
        public AuthenticatorCompletedEventArgs(Account account)
        {
            Account = account;
        }

        public Account Account { get; }

        public bool IsAuthenticated => Account != null;
    }

    public class AuthenticatorErrorEventArgs : EventArgs
    {
    }

    public abstract class Authenticator
    {
        public event EventHandler<AuthenticatorCompletedEventArgs> Completed;

        public event EventHandler<AuthenticatorErrorEventArgs> Error;

        /// <summary>
        /// When true, an error arriving after the sign-in completed is not raised.
        /// </summary>
        public bool IgnoreErrorsWhenCompleted { get; set; }

        public bool HasCompleted { get; private set; }

        /// <summary>
        /// The user left the sign-in: Completed is raised without an account.
        /// </summary>
        public void OnCancelled()
        {
            if (!HasCompleted)
            {
                HasCompleted = true;
                Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(null));
            }
        }

        protected void OnSucceeded(Account account)
        {
            if (!HasCompleted)
            {
                HasCompleted = true;
                Completed?.Invoke(this, new AuthenticatorCompletedEventArgs(account));
            }
        }

        protected void OnError()
        {
            if (!(HasCompleted && IgnoreErrorsWhenCompleted))
            {
                Error?.Invoke(this, new AuthenticatorErrorEventArgs());
            }
        }
    }
}
