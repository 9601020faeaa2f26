// Stand-in for Xamarin.Essentials' AppInfo, DeviceInfo, Browser and MainThread: this machine plays the device.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode
    {
        SystemPreferred
    }

    public static class AppInfo
    {
        public static string Name => Environment.GetEnvironmentVariable("DORVEFEN_APP_NAME") ?? Assembly.GetEntryAssembly()?.GetName().Name;

        public static string VersionString => Environment.GetEnvironmentVariable("DORVEFEN_APP_VERSION") ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }

    public static class DeviceInfo
    {
        public static string VersionString => Environment.OSVersion.VersionString;
    }

    public static class Browser
    {
        /// <summary>Every address opened, in order.</summary>
        public static List<string> OpenedUrls { get; } = new List<string>();

        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            OpenedUrls.Add(uri);
            Console.WriteLine($"[Browser] open {uri}");
            return Task.CompletedTask;
        }
    }

    public static class MainThread
    {
        /// <summary>There is one thread of interest here: the function runs inline.</summary>
        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            return funcTask();
        }
    }
}
