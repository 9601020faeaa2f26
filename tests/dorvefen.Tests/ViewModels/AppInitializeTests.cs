using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Cheesebaron.MvxPlugins.Settings;
using dorvefen.client;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.AssetInformationReader;
using dorvefen.crossplatform.viewmodels.Interfaces;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.IoC;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.File;
using MvvmCross.Plugin.PictureChooser;
using MvvmCross.Plugin.QrCode;
using SolmeTec.Plugins.Pdf;
using Xamarin.Auth;
using Xunit;

namespace dorvefen.Tests.ViewModels
{
    [Collection("Global")]
    public class AppInitializeTests
    {
        private class RegexDatabaseInitializer : IRegexDatabaseInitializer
        {
            public IMvxFileStore FileStore;

            public void InitializeDatabase(string databaseFolder, string databaseFileName)
            {
                FileStore.EnsureFolderExists(databaseFolder);
            }
        }

        private class AuthService : IAuthService
        {
            public void Authenticate(EventHandler<AuthenticatorCompletedEventArgs> onCompleted, EventHandler<AuthenticatorErrorEventArgs> onError)
            {
            }
        }

        private class QrCode : IMvxQrCode
        {
            public Task<ScanResult> Scan(string topText, string bottomText, string cameraUnsupportedMessage)
            {
                return Task.FromResult(new ScanResult());
            }
        }

        [Fact]
        public void InitializeRegistersEveryServiceOfTheHelpersServicesAndViewModels()
        {
            var previous = Mvx.IoCProvider;
            var folder = Directory.CreateTempSubdirectory().FullName;
            var ioc = new MvxIoCContainer();
            Mvx.IoCProvider = ioc;
            try
            {
                var fileStore = new MvxFileStore(folder);
                ioc.RegisterSingleton<IMvxFileStore>(fileStore);
                ioc.RegisterSingleton<IMvxLog>(new MvxConsoleLog(TextWriter.Null));
                ioc.RegisterSingleton<ISettings>(new FileSettings(Path.Combine(folder, "settings.json")));
                ioc.RegisterSingleton<IPdf>(new PdfGenerator());
                ioc.RegisterSingleton<IRegexDatabaseInitializer>(new RegexDatabaseInitializer { FileStore = fileStore });
                ioc.RegisterSingleton<IAuthService>(new AuthService());
                ioc.RegisterSingleton<IMvxQrCode>(new QrCode());
                ioc.RegisterSingleton<IMvxPictureChooserTask>(new MvxPictureChooserTask());
                ioc.RegisterSingleton<IMvxNavigationService>(new MvxNavigationService(ioc));
                ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new MvxInlineMainThreadDispatcher());

                new App().Initialize();

                var services = new[] { "dorvefen.crossplatform.helpers", "dorvefen.crossplatform.services", "dorvefen.crossplatform.viewmodels" }
                    .SelectMany(name => Assembly.Load(name).CreatableTypes().Inherits(typeof(IService))).ToList();
                Assert.Contains(services, t => t.Name == "ImageHelper");
                foreach (var service in services)
                {
                    var own = service.GetInterfaces().Where(i => i != typeof(IService) && typeof(IService).IsAssignableFrom(i)
                        && services.Count(s => i.IsAssignableFrom(s)) == 1).ToList();
                    Assert.True(own.Count > 0, service.FullName + " has no interface of its own");
                    Assert.All(own, i => Assert.IsType(service, ioc.Resolve(i)));
                }
            }
            finally
            {
                Mvx.IoCProvider = previous;
            }
        }
    }
}
