// Stand-in for Xamarin.Essentials.Connectivity: the network access is the setting DORVEFEN_NETWORK (a NetworkAccess name, default Internet).
using System;

namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        None = 1,
        Internet = 4
    }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(NetworkAccess access)
        {
            NetworkAccess = access;
        }

        public NetworkAccess NetworkAccess { get; }
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess =>
            Enum.TryParse(Environment.GetEnvironmentVariable("DORVEFEN_NETWORK"), true, out NetworkAccess access) ? access : NetworkAccess.Internet;

        public static event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>Sets DORVEFEN_NETWORK and tells the listeners, as the phone does when the network changes.</summary>
        public static void Change(NetworkAccess access)
        {
            Environment.SetEnvironmentVariable("DORVEFEN_NETWORK", access.ToString());
            ConnectivityChanged?.Invoke(null, new ConnectivityChangedEventArgs(access));
        }
    }
}
