/*
 * Drives the PDF export screen end to end and reads the generated file back with PdfSharpCore to
 * check what it says. OpenExport opens the synced site tree, moves to the export screen and points
 * the output at the run's data folder, where the tests then read Report.pdf. ReadText flattens the
 * strings of each page, and of the form XObjects it lists, into one string with no separators, so
 * the assertions match names run together. TextColours pairs each text operator with the last fill
 * colour set before it. Before generating, the tests change the culture, the template and the
 * resource files on disk to reach each case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.viewmodels.Sites;
using dorvefen.viewmodels.Helpers;
using dorvefen.viewmodels.sites;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    /// <summary>
    /// Tests sharing this xUnit collection do not run in parallel with each other, and they all
    /// resolve services from the same static Mvx container.
    /// </summary>
    [Collection("Global")]
    public class ExportPdfTests
    {
        /// <summary>
        /// Returns the run, the site as the sites service stores it, and the export screen set to
        /// write into the run's data folder.
        /// </summary>
        private static async Task<(AppRun run, Site site, ExportPdfViewModel export)> OpenExport()
        {
            var (run, tree) = await SiteTreeTests.OpenSyncedSiteTree();
            await tree.NavigateToExportPdfPageCommand.ExecuteAsync();
            var export = await run.WaitFor<ExportPdfViewModel>();
            // The view points it at the device's Exports folder.
            export.ExportPdfReportPath = run.DataFolder;
            // The last site list shown is used in case several were shown, and the site is found
            // by name only to get its id.
            var siteId = run.Navigation.ShownViewModels.OfType<SitesListViewModel>().Last().Sites.Single(s => s.Name == "Lyon plant").Id;
            return (run, Mvx.IoCProvider.Resolve<ISitesService>().GetById(siteId), export);
        }

        [Fact]
        public async Task ThePreReportHoldsTheSiteItsTreeAndFindingsAndGoesUpWithTheSite()
        {
            var (run, site, export) = await OpenExport();
            // French is selected first, and switching to English leaves exactly one template.
            Assert.Equal(new[] { "en", "fr" }, export.Cultures);
            Assert.Equal("fr", export.SelectedCultureCode);
            export.SelectedCultureCode = "en";
            Assert.Equal("Diagnostic pre-report", Assert.Single(export.Templates).Label);

            await export.GenerateReportCommand.ExecuteAsync();

            var text = ReadText(Path.Combine(run.DataFolder, "Report.pdf"));
            Assert.Contains("Pre-report", text);
            Assert.Contains("Lyon plant", text);
            // ReadText adds nothing between strings, so the tree names and their states run
            // together in the expected text.
            Assert.Contains("Substation NorthMain LV board StandardIncomer CriticalOutgoing line 1 Standard", text);
            // The visual state findings of the three devices, one share each in the chart.
            Assert.Contains("33 %33 %33 %", text);

            // The next synchronisation sends the report with the site.
            var list = run.Navigation.ShownViewModels.OfType<SitesListViewModel>().Last();
            // The site is marked for synchronisation before syncing so that the upload includes
            // it. Its stored attachment id must then appear in the array at index 3 of the
            // server's state.
            list.ChangeSynchronizationStateCommand.Execute(list.Sites.Single(s => s.Id == site.Id));
            await list.SyncSitesCommand.ExecuteAsync();
            var attachmentId = Mvx.IoCProvider.Resolve<ISitesService>().GetById(site.Id).PdfReportAttachementId;
            Assert.Contains(attachmentId.Value, (await PhotosTests.ServerState())[3].AsArray().Select(n => (int)n));
        }

        [Fact]
        public async Task WithoutATemplateNoReportIsMadeAndWithoutADeviceTypeImageTheTreeGoesWithoutIt()
        {
            var (run, site, export) = await OpenExport();
            // A culture with no template leaves the list empty and the generate command disabled.
            export.SelectedCultureCode = "de";
            Assert.Empty(export.Templates);
            Assert.False(export.GenerateReportCommand.CanExecute(null));

            export.SelectedCultureCode = "en";
            var expertise = Path.Combine(run.DataFolder, "RessourcesExpertises-" + site.CountryId);
            var report = Path.Combine(run.DataFolder, "Report.pdf");
            // With one device type image removed, the generation must still succeed and the tree
            // text must still be written.
            File.Delete(Path.Combine(expertise, "images", "circuit_breaker.png"));
            await export.GenerateReportCommand.ExecuteAsync();
            Assert.Contains("Main LV board StandardIncomer CriticalOutgoing line 1 Standard", ReadText(report));
            // The report is deleted first, so the File.Exists check below can only fail if the
            // failed run wrote a new file.
            File.Delete(report);
            // With the template file gone, generation is expected to fail with exactly one error
            // dialog and no report.
            File.Delete(Path.Combine(expertise, "templates", "diagnostic.json"));
            await export.GenerateReportCommand.ExecuteAsync();

            Assert.Equal(1, run.Dialogs.Messages.Count(m => m.Contains("Erreur lors de la génération du rapport")));
            Assert.False(File.Exists(report));
        }

        /// <summary>
        /// Two new switchboards are chosen as the scope, then one is dropped into the other's branch:
        /// the tree of the pre-report holds it once, under its new parent.
        /// </summary>
        [Fact]
        public async Task AChosenRootMovedUnderAnotherChosenRootIsReportedOnce()
        {
            var (run, tree) = await SiteTreeTests.OpenSyncedSiteTree();
            // Adds count devices of the type under parent and returns only the new ones, found by
            // comparing the item ids before and after.
            async Task<SiteArborescenceItemViewModel[]> Add(SiteArborescenceItemViewModel parent, string type, int count)
            {
                var shown = SiteTreeTests.Items(tree, type).Select(d => d.Id).ToList();
                await SiteTreeTests.AddDevices(run, tree, parent, (type, count));
                return SiteTreeTests.Items(tree, type).Where(d => !shown.Contains(d.Id)).ToArray();
            }
            // A branch of four levels, the template's depth, and a second board beside it.
            var boards = await Add(SiteTreeTests.Row(tree, "Lyon plant"), "SWITCHBOARD", 2);
            // boards[0] gets a child board, that board gets a grandchild board (third), and third
            // gets a breaker below.
            var third = (await Add((await Add(boards[0], "SWITCHBOARD", 1)).Single(), "SWITCHBOARD", 1)).Single();
            await Add(third, "CIRCUIT_BREAKER", 1);
            // The chooser command is started without awaiting and only awaited after validation,
            // once the chooser has closed.
            var choosing = tree.OpenRootChoserCommand.ExecuteAsync();
            var chooser = await run.WaitFor<SiteRootChooserViewModel>();
            // New boards share one name, so matching level 1 and boards[0]'s name selects both new
            // boards as roots.
            foreach (var board in chooser.Devices.Where(d => d.Level == 1 && d.Name == boards[0].Name).ToList())
            {
                board.SelectedCommand.Execute(null);
            }
            await chooser.ValidateCommand.ExecuteAsync();
            await choosing;

            // The drop asks through an action sheet. Queuing the add-child label answers it, so
            // boards[1] becomes a child of third.
            run.Dialogs.ActionSheetAnswers.Enqueue(tree.GetLabel("mobile.view.SiteArborescenceViewModel.LblAddChild"));
            // DraggedId is set before the drop, as a drag would set it.
            tree.DraggedId = boards[1].Id;
            await tree.DropCommand.ExecuteAsync(new DragDropHelper { DragId = boards[1].Id, DropId = third.Id });
            await tree.NavigateToExportPdfPageCommand.ExecuteAsync();
            var export = await run.WaitFor<ExportPdfViewModel>();
            export.ExportPdfReportPath = run.DataFolder;
            export.SelectedCultureCode = "en";
            // With boards[1] under third, the branch holds boards[0], its child, third and
            // boards[1]. Their shared name must appear 4 times, and a root listed twice would
            // raise the count.
            await export.GenerateReportCommand.ExecuteAsync();

            // The four boards of the branch, each once.
            Assert.Equal(4, Regex.Matches(ReadText(Path.Combine(run.DataFolder, "Report.pdf")), Regex.Escape(boards[0].Name)).Count);
        }

        [Fact]
        public async Task TheBreakersOfANewSitesBoardAreReportedOnceEach()
        {
            var (run, tree) = await SiteTreeTests.OpenNewSiteTree();
            await SiteTreeTests.AddDevices(run, tree, tree.Devices.Single(), ("SWITCHBOARD", 1));
            await SiteTreeTests.AddDevices(run, tree, SiteTreeTests.Items(tree, "SWITCHBOARD").Single(), ("CIRCUIT_BREAKER", 2));
            await tree.NavigateToExportPdfPageCommand.ExecuteAsync();
            var export = await run.WaitFor<ExportPdfViewModel>();
            export.ExportPdfReportPath = run.DataFolder;
            export.SelectedCultureCode = "en";

            // Task.WhenAny returns whichever task ends first, so Assert.Same fails if the
            // generation is still running after 60 seconds.
            var generating = export.GenerateReportCommand.ExecuteAsync();
            Assert.Same(generating, await Task.WhenAny(generating, Task.Delay(TimeSpan.FromSeconds(60))));

            var text = ReadText(Path.Combine(run.DataFolder, "Report.pdf"));
            // Breakers may share a name, so each name must match as many times as there are
            // breakers carrying it. For example, two breakers with one name give two matches.
            foreach (var breakers in SiteTreeTests.Items(tree, "CIRCUIT_BREAKER").GroupBy(b => b.Name))
            {
                Assert.Equal(breakers.Count(), Regex.Matches(text, Regex.Escape(breakers.Key)).Count);
            }
        }

        [Fact]
        public async Task ATemplateThatSetsNoFontColourWritesItsTextInBlack()
        {
            var (run, site, export) = await OpenExport();
            export.SelectedCultureCode = "en";
            var template = Path.Combine(run.DataFolder, "RessourcesExpertises-" + site.CountryId, "templates", "diagnostic.json");
            var json = JsonNode.Parse(File.ReadAllText(template)).AsObject();
            // Removing the FtCo key leaves the template without a font colour setting.
            json.Remove("FtCo");
            File.WriteAllText(template, json.ToJsonString());

            await export.GenerateReportCommand.ExecuteAsync();

            // Only the first page's own content stream is parsed here, not its forms.
            var page = ContentReader.ReadContent(PdfReader.Open(Path.Combine(run.DataFolder, "Report.pdf"), PdfDocumentOpenMode.ReadOnly).Pages[0]);
            // rg operands are joined with spaces, so black reads "0 0 0" and white "1 1 1".
            Assert.Contains("0 0 0", TextColours(page));
            Assert.DoesNotContain("1 1 1", TextColours(page));
        }

        /// <summary>
        /// The fill colour each text of a page is shown in.
        /// </summary>
        private static IEnumerable<string> TextColours(CSequence objects)
        {
            // Starts null, so any text drawn before the first rg yields null.
            string colour = null;
            for (int i = 0; i < objects.Count; i++)
            {
                // In PDF, rg sets the nonstroking (fill) RGB colour. Each later Tj or TJ reports
                // the colour last set, in drawing order.
                if (objects[i] is COperator op && op.OpCode.OpCodeName == OpCodeName.rg)
                    colour = $"{op.Operands[0]} {op.Operands[1]} {op.Operands[2]}";
                else if (objects[i] is COperator text && (text.OpCode.OpCodeName == OpCodeName.Tj || text.OpCode.OpCodeName == OpCodeName.TJ))
                    yield return colour;
            }
        }

        /// <summary>
        /// The text of the pages and of the charts drawn in them.
        /// </summary>
        internal static string ReadText(string path)
        {
            // Pages are read in order, and each page's own content comes before its forms.
            var text = new StringBuilder();
            foreach (var page in PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly).Pages)
            {
                Collect(ContentReader.ReadContent(page), text);
                // The forms are those listed in the page's resource XObject dictionary. Either
                // dictionary may be missing, which gives an empty set.
                var forms = page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject")?.Elements.Values;
                foreach (var form in (forms ?? Enumerable.Empty<PdfItem>()).Select(f => ((PdfReference)f).Value).OfType<PdfDictionary>())
                {
                    // Image XObjects share that dictionary, and only forms carry a content stream
                    // to parse.
                    if (form.Elements.GetName("/Subtype") == "/Form")
                        Collect(ContentReader.ReadContent(form.Stream.UnfilteredValue), text);
                }
            }
            return text.ToString();
        }

        private static void Collect(CSequence objects, StringBuilder text)
        {
            // Walks recursively: strings are appended as they are, the operands of Tj and TJ are
            // walked, and nested sequences such as TJ arrays are walked too.
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] is CString s)
                    text.Append(s.Value);
                else if (objects[i] is COperator op && (op.OpCode.OpCodeName == OpCodeName.Tj || op.OpCode.OpCodeName == OpCodeName.TJ))
                    Collect(op.Operands, text);
                else if (objects[i] is CSequence sequence)
                    Collect(sequence, text);
            }
        }
    }
}
