using System;
using System.IO;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.Settings;
using dorvefen.client;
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

namespace dorvefen.host
{
    /// <summary>
    /// Plays the Android host's part: what MainApplication, Setup and SplashScreen do on a phone.
    /// The app's files live under <paramref name="dataFolder"/>.
    /// </summary>
    public static class HostSetup
    {
        public static MvxNavigationService Setup(string dataFolder, IUserDialogs dialogs, TextWriter output)
        {
            var ioc = new MvxIoCContainer();
            Mvx.IoCProvider = ioc;

            // SplashScreen sets the dialogs.
            UserDialogs.Instance = dialogs;

            // What the MvvmCross setup and its plugins register on a phone.
            ioc.RegisterSingleton<IMvxFileStore>(new MvxFileStore(dataFolder));
            ioc.RegisterSingleton<IMvxLog>(new MvxConsoleLog());
            ioc.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(new MvxInlineMainThreadDispatcher());
            ioc.RegisterSingleton<ISettings>(new FileSettings(Path.Combine(dataFolder, "settings.json")));
            ioc.RegisterSingleton<IMvxPictureChooserTask>(new MvxPictureChooserTask());
            ioc.RegisterSingleton<IPdf>(new PdfGenerator());
            ioc.RegisterSingleton<IMvxQrCode>(new FileQrCode());
            var navigation = new MvxNavigationService();
            navigation.Shown += viewModel => output.WriteLine("Showing " + viewModel.GetType().Name);
            ioc.RegisterSingleton<IMvxNavigationService>(navigation);

            // What Setup registers.
            ioc.LazyConstructAndRegisterSingleton<IAuthService, AuthService>();
            ioc.LazyConstructAndRegisterSingleton<IRegexDatabaseInitializer, RegexDatabaseInitializer>();
            return navigation;
        }

        /// <summary>
        /// Runs App.Initialize and shows the app start.
        /// </summary>
        public static async Task<MvxNavigationService> Start(string dataFolder, IUserDialogs dialogs, TextWriter output)
        {
            var navigation = Setup(dataFolder, dialogs, output);
            var app = new App();
            app.Initialize();
            await navigation.Navigate(app.AppStartViewModelType);
            return navigation;
        }
    }
}
