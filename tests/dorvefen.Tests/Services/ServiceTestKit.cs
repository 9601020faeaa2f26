using System;
using System.IO;
using System.Reflection;
using Cheesebaron.MvxPlugins.Settings;
using dorvefen.services.settings;
using MvvmCross.Plugin.File;

namespace dorvefen.Tests.Services
{
    /// <summary>
    /// A file store and a settings file in a fresh temporary folder.
    /// </summary>
    public class TempStore : IDisposable
    {
        public TempStore()
        {
            Root = Path.Combine(Path.GetTempPath(), "svctest-" + Guid.NewGuid().ToString("N"));
            Store = new MvxFileStore(Root);
        }

        public string Root { get; }

        public MvxFileStore Store { get; }

        public string SettingsFile => Path.Combine(Root, "settings.json");

        /// <summary>
        /// A new service over the same settings file, as after a restart of the app.
        /// </summary>
        public SettingsService NewSettings()
        {
            return new SettingsService(new FileSettings(SettingsFile));
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A stand-in for any interface: each call goes to the handler with the method and its arguments.
    /// </summary>
    public class Fake : DispatchProxy
    {
        private Func<MethodInfo, object[], object> handler;

        public static T Of<T>(Func<MethodInfo, object[], object> handler)
        {
            var proxy = Create<T, Fake>();
            ((Fake)(object)proxy).handler = handler;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            return handler(targetMethod, args);
        }
    }
}
