/*
 * Drives the About screen through full app runs. Each test signs in for the first time and opens
 * the screen from the site list, then checks the user's details, the support options unlocked by
 * repeated taps, export and import of saved data through the server, the help link and the
 * language choice. Tap only repeats the support command; whether the options show depends on the
 * tap count and on the signed-in user.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.viewmodels;
using dorvefen.viewmodels.sites;
using MvvmCross;
using Xamarin.Essentials;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    [Collection("Global")]
    public class AboutScreenTests
    {
        /// <summary>
        /// Signs in and opens the About screen from the site list.
        /// </summary>
        private static async Task<(AppRun run, AboutScreenViewModel about)> OpenAbout(string login)
        {
            var run = await SignInTests.SignInFirstTime(login);
            var list = await run.WaitFor<SitesListViewModel>();
            // Executing the command only starts navigation; WaitFor polls until the About screen
            // is shown and its Initialize has ended.
            list.ShowAboutScreenCommand.Execute(null);
            return (run, await run.WaitFor<AboutScreenViewModel>());
        }

        private static void Tap(AboutScreenViewModel about, int times)
        {
            for (var i = 0; i < times; i++)
            {
                about.ActivateSupportCommand.Execute(null);
            }
        }

        [Fact]
        public async Task ExportedDataImportedBackRestoresAChangedFile()
        {
            var (run, about) = await OpenAbout("tech.fr@example.com");
            Assert.Equal("Claire Martin", about.UserName);
            Assert.True(about.ExpertiseVersion > 0);
            Assert.False(string.IsNullOrEmpty(about.PlatformVersion));

            // For this login six taps are not enough and the seventh reveals the support options.
            Tap(about, 6);
            Assert.False(about.ShowSupportOptions);
            Tap(about, 1);
            Assert.True(about.ShowSupportOptions);

            var file = Path.Combine(run.DataFolder, "notes.txt");
            File.WriteAllText(file, "before");
            await about.ExportSavedDataCommand.ExecuteAsync();
            // On failure, the assertion message lists the dialog messages shown so far.
            Assert.True(about.AttachmentId > 0, string.Join(" | ", run.Dialogs.Messages));
            // The exported attachment id must be among the ids the server reports.
            Assert.Contains(about.AttachmentId, (await SitesListTests.ServerState(3)).Select(i => (int)i));

            // The file is changed after the export, so the import is proven by getting back the
            // exported "before".
            File.WriteAllText(file, "after");
            await about.ImportSavedData.ExecuteAsync();
            Assert.Equal("before", File.ReadAllText(file));
            Assert.Contains(run.Dialogs.Messages, m => m.Contains(about.GetLabel("mobile.view.AboutScreenView.LblCreateDezip")));

            await about.ShowWebPageCommand.ExecuteAsync();
            // The link opened is the last URL recorded by Browser.
            Assert.Equal(about.Link, Browser.OpenedUrls.Last());
        }

        [Fact]
        public async Task SupportModeNeedsTheRightAndAnUnknownIdImportsNothing()
        {
            var (run, about) = await OpenAbout("tech.en@example.com");
            // With this login, seven taps leave the options hidden.
            Tap(about, 7);
            Assert.False(about.ShowSupportOptions);

            // An id for which nothing was exported: the import shows the wrong-id label.
            about.AttachmentId = 987654;
            await about.ImportSavedData.ExecuteAsync();
            Assert.Contains(run.Dialogs.Messages, m => m.Contains(about.GetLabel("mobile.view.AboutScreenView.LblWrongId")));
        }

        [Fact]
        public async Task TheChosenLanguageIsSavedAndUsed()
        {
            var (run, about) = await OpenAbout("tech.fr@example.com");
            Assert.Equal(new[] { "fr", "en" }, about.Languages);
            Assert.Equal("Langue", about.LblLanguage);
            Assert.Equal("Technicien de service", about.UserRole);

            // Setting the property alone saves the culture on the signed-in user and relabels the
            // screen at once.
            about.SelectedLanguage = "en";
            Assert.Equal("en", Mvx.IoCProvider.Resolve<ISettingsService>().GetCurrentLoguedUser().Culture);
            Assert.Equal("Language", about.LblLanguage);
            Assert.Equal("Field service technician", about.UserRole);
        }
    }
}
