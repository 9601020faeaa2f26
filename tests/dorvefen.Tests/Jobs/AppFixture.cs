using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Acr.UserDialogs;
using dorvefen.host;
using dorvefen.viewmodels.sites;
using Microsoft.AspNetCore.Builder;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    /// <summary>
    /// Starts the server stand-in on a free loopback port once, and points the app at it.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        private WebApplication server;

        public string Url { get; private set; }

        public async Task InitializeAsync()
        {
            server = dorvefen.server.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", Path.Combine(AppContext.BaseDirectory, "data") });
            await server.StartAsync();
            Url = server.Urls.First();
            // A first answer while cold can outlast the app's identity check timer: warm it up.
            using (var client = new System.Net.Http.HttpClient())
            {
                await client.GetStringAsync(Url + "/api/Identity");
            }
            Environment.SetEnvironmentVariable("DORVEFEN_SERVER_URL", Url);
        }

        public async Task DisposeAsync()
        {
            Environment.SetEnvironmentVariable("DORVEFEN_SERVER_URL", null);
            await server.DisposeAsync();
        }
    }

    [CollectionDefinition("Global")]
    public class GlobalCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>
    /// One run of the app, from the start, as the host sets it up, on a data folder of its own.
    /// </summary>
    public class AppRun
    {
        public ScriptedUserDialogs Dialogs { get; } = new ScriptedUserDialogs(TextWriter.Null);

        public string DataFolder { get; }

        public MvxNavigationService Navigation { get; private set; }

        public AppRun(string dataFolder = null)
        {
            DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("dorvefen-").FullName;
        }

        private static AppRun last;

        private static readonly FieldInfo LoadInProgress = typeof(SitesListViewModel).GetField("loadInProgress", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The run's site lists stop their timers, as the screen does when it goes away, and a
        /// tick already running ends, so that no later server call comes from this run.
        /// </summary>
        public async Task StopSiteLists()
        {
            foreach (var sites in Navigation.ShownViewModels.OfType<SitesListViewModel>())
            {
                sites.StopTimer();
                for (var waited = 0; waited < 50 && (bool)LoadInProgress.GetValue(sites); waited++)
                {
                    await Task.Delay(100);
                }
            }
        }

        public async Task<AppRun> Start(string login)
        {
            // The previous run's site list stops, so that it cannot save its user into this run.
            if (last != null)
            {
                await last.StopSiteLists();
            }
            last = this;
            Environment.SetEnvironmentVariable("DORVEFEN_LOGIN", login);
            Navigation = await HostSetup.Start(DataFolder, Dialogs, TextWriter.Null);
            return this;
        }

        /// <summary>
        /// Waits until the shown screen is a <typeparamref name="T"/>: sign-in and navigation go on
        /// in the background, as they do behind a phone's screen.
        /// </summary>
        public async Task<T> WaitFor<T>(int seconds = 30) where T : class, IMvxViewModel
        {
            for (var waited = 0; waited < seconds * 10; waited++)
            {
                if (Navigation.CurrentViewModel is T viewModel)
                {
                    // A screen is shown before its Initialize ends: wait for it, and for its failure.
                    if (viewModel is MvxViewModel shown)
                    {
                        while (shown.InitializeTask == null)
                        {
                            await Task.Delay(20);
                        }
                        await shown.InitializeTask;
                    }
                    return viewModel;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("Still on " + Navigation.CurrentViewModel?.GetType().Name + "; messages: " + string.Join(" | ", Dialogs.Messages));
        }
    }
}
