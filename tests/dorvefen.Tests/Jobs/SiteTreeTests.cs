using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.viewmodels.Devices;
using dorvefen.crossplatform.viewmodels.Selection.SearchCatalog;
using dorvefen.viewmodels.Helpers;
using dorvefen.viewmodels.sites;
using dorvefen.viewmodels.Sites;
using MvvmCross;
using Xunit;

namespace dorvefen.Tests.Jobs
{
    /// <summary>
    /// Joining the "Global" collection gives the tests the one server fixture and runs them one
    /// after another with that collection's other tests, which matters because each run resolves
    /// its services from the process-wide Mvx.IoCProvider.
    /// </summary>
    [Collection("Global")]
    public class SiteTreeTests
    {
        /// <summary>
        /// Signs in, creates a temporary site, fills it in and opens its device tree (its root device only).
        /// </summary>
        public static async Task<(AppRun run, SiteArborescenceViewModel tree)> OpenNewSiteTree(string login = "tech.fr@example.com")
        {
            var (run, detail) = await SiteDetailTests.OpenNewSite(login);
            return (run, await SiteDetailTests.OpenTree(run, detail));
        }

        /// <summary>
        /// Signs in, downloads the sites and opens the tree of site 3, "Lyon plant", from its detail screen.
        /// </summary>
        public static async Task<(AppRun run, SiteArborescenceViewModel tree)> OpenSyncedSiteTree()
        {
            // The sync must come before the lookup: Single throws if "Lyon plant" is not in the
            // list, or is in it twice.
            var run = await SignInTests.SignInFirstTime("tech.fr@example.com");
            var sites = await run.WaitFor<SitesListViewModel>();
            await sites.SyncSitesCommand.ExecuteAsync();
            await sites.ShowSiteDetailCommand.ExecuteAsync(sites.Sites.Single(s => s.Name == "Lyon plant"));
            await (await run.WaitFor<SiteDetailViewModel>()).ShowTreeviewCommand.ExecuteAsync();
            return (run, await run.WaitFor<SiteArborescenceViewModel>());
        }

        /// <summary>The named row, its branches opened as the user taps them.</summary>
        public static SiteArborescenceItemViewModel Row(SiteArborescenceViewModel tree, string name)
        {
            // Expanding rebuilds Devices, so the list is queried again on each pass; if no closed
            // branch is left and the name is still absent, First throws rather than looping
            // forever.
            while (!tree.Devices.Any(d => d.Name == name))
            {
                tree.Devices.First(d => d.HasChildren && !d.SubTreeOpen).ExpandCommand.Execute(null);
            }
            return tree.Devices.Single(d => d.Name == name);
        }

        /// <summary>
        /// Adds devices under an item through the bulk insert screen: a count per device type code.
        /// </summary>
        public static async Task AddDevices(AppRun run, SiteArborescenceViewModel tree, SiteArborescenceItemViewModel parent, params (string type, int count)[] counts)
        {
            // The command is not awaited here, since it ends only when the bulk insert screen
            // closes; it is awaited after validation.
            var adding = tree.ShowAddDeviceCommand.ExecuteAsync(parent);
            var bulk = await run.WaitFor<SiteDevicesBulkInsertViewModel>();
            foreach (var (type, count) in counts)
            {
                var row = bulk.SiteDevicesBulkInsert.Single(r => r.DeviceTypeCode == type);
                // The quantity is reset first so that the count is exact whatever the row starts
                // at; ("SWITCHBOARD", 2) gives 0 and then two taps.
                row.Quantity = 0;
                for (var i = 0; i < count; i++)
                {
                    row.PlusCount.Execute(null);
                }
            }
            await bulk.ValidateCommand.ExecuteAsync();
            await adding;
        }

        /// <summary>The shown items of a device type, in tree order.</summary>
        public static SiteArborescenceItemViewModel[] Items(SiteArborescenceViewModel tree, string type)
        {
            var devices = Mvx.IoCProvider.Resolve<IDevicesService>();
            // Rows carry no type, so each row's type is read from its stored device; the order
            // stays that of the shown rows.
            return tree.Devices.Where(d => devices.GetById(d.Id).DeviceTypeCode == type).ToArray();
        }

        /// <summary>The stored tree: each device as "its type under its parent's type", sorted.</summary>
        private static string[] StoredTree(SiteArborescenceViewModel tree)
        {
            var devices = Mvx.IoCProvider.Resolve<IDevicesService>();
            // The diagnostic is taken from the first row, the root, so every device of the site is
            // listed, shown or collapsed.
            var stored = devices.GetByDiagnostic(devices.GetById(tree.Devices.First().Id).DiagnosticId);
            // The root has no parent, so FirstOrDefault gives null and its entry is "SITE<";
            // sorting makes the result independent of storage order.
            return stored.Select(d => d.DeviceTypeCode + "<" + stored.FirstOrDefault(p => p.Id == d.DeviceParentId)?.Name).OrderBy(s => s).ToArray();
        }

        private static Task Drop(SiteArborescenceViewModel tree, SiteArborescenceItemViewModel dragged, SiteArborescenceItemViewModel target)
        {
            // DraggedId is set as a drag's start would set it, and the drop reads it back into
            // DragId.
            tree.DraggedId = dragged.Id;
            return tree.DropCommand.ExecuteAsync(new DragDropHelper { DragId = tree.DraggedId, DropId = target.Id });
        }

        [Fact]
        public async Task DevicesAreAddedMovedCopiedAndDeleted()
        {
            var (run, tree) = await OpenNewSiteTree();
            // A new tree shows only its root.
            var root = tree.Devices.Single();
            await AddDevices(run, tree, root, ("SUBSTATION", 1), ("SWITCHBOARD", 2));
            // The count of 4 is the root, one substation and two switchboards.
            Assert.Equal(4, tree.Devices.Count);
            var substation = Items(tree, "SUBSTATION").Single();
            var boards = Items(tree, "SWITCHBOARD");

            // The second board is dropped on the substation, as its child.
            run.Dialogs.ActionSheetAnswers.Enqueue(tree.GetLabel("mobile.view.SiteArborescenceViewModel.LblAddChild"));
            // The answer queued above picks "add as child" in the action sheet that the drop
            // shows.
            await Drop(tree, boards[1], substation);
            // The first board is copied and pasted under the substation, then deleted.
            tree.CopyDeviceCommand.Execute(boards[0]);
            Assert.True(tree.CheckPasteAvailable(substation.Id));
            run.Dialogs.ActionSheetAnswers.Enqueue(tree.GetLabel("mobile.view.SiteArborescenceViewModel.LblAddChild"));
            // The paste asks the same question, so the same answer is queued again first.
            await tree.PasteDeviceCommand.ExecuteAsync(substation);
            // Each change rebuilds the rows: the user deletes the row now shown.
            await tree.DeleteDeviceCommand.ExecuteAsync(tree.Devices.Single(d => d.Id == boards[0].Id));

            var site = root.Name;
            var expected = new[] { "SITE<", "SUBSTATION<" + site, "SWITCHBOARD<" + substation.Name, "SWITCHBOARD<" + substation.Name };
            Assert.Equal(expected, StoredTree(tree));
            // Levels 0, 1, 2, 2 are the root, the substation and, under it, the moved board and
            // the pasted copy.
            Assert.Equal(new[] { 0, 1, 2, 2 }, tree.Devices.Select(d => d.Level));
            Assert.DoesNotContain(tree.Devices, d => d.Id == boards[0].Id);

            // The substation's branch closes and opens again.
            var shown = tree.Devices.Single(d => d.Id == substation.Id);
            // Collapsing leaves only the root and the substation; a second tap brings back the two
            // boards.
            shown.ExpandCommand.Execute(null);
            Assert.Equal(2, tree.Devices.Count);
            shown.ExpandCommand.Execute(null);
            Assert.Equal(4, tree.Devices.Count);
        }

        [Fact]
        public async Task AMoveOrPasteTheExpertiseDoesNotAllowIsRefused()
        {
            var (run, tree) = await OpenNewSiteTree();
            await AddDevices(run, tree, tree.Devices.Single(), ("SUBSTATION", 1), ("SWITCHBOARD", 1));
            // The breaker goes under the switchboard, so the substation and the breaker are on
            // different branches.
            await AddDevices(run, tree, Items(tree, "SWITCHBOARD").Single(), ("CIRCUIT_BREAKER", 1));
            var substation = Items(tree, "SUBSTATION").Single();
            var breaker = Items(tree, "CIRCUIT_BREAKER").Single();
            var before = StoredTree(tree);

            // A substation cannot go under, over or beside a circuit breaker.
            await Drop(tree, substation, breaker);
            tree.CopyDeviceCommand.Execute(substation);
            Assert.False(tree.CheckPasteAvailable(breaker.Id));
            await tree.PasteDeviceCommand.ExecuteAsync(breaker);
            // Two messages are expected: one for the refused drop and one for the refused paste.
            Assert.Equal(2, run.Dialogs.Messages.Count(m => m.Contains(tree.GetLabel("mobile.view.SiteArborescenceViewModel.NoActionPossible"))));
            // Comparing with the snapshot shows that neither refusal changed any stored parent.
            Assert.Equal(before, StoredTree(tree));
        }

        [Fact]
        public async Task ACatalogueSearchNarrowsTheDeviceTypesOrFindsNothing()
        {
            var (run, tree) = await OpenNewSiteTree();
            await AddDevices(run, tree, tree.Devices.Single(), ("SWITCHBOARD", 1));
            // This is awaited only at the end, once the screen has been cancelled.
            var opening = tree.ShowAddDeviceCommand.ExecuteAsync(Items(tree, "SWITCHBOARD").Single());
            var bulk = await run.WaitFor<SiteDevicesBulkInsertViewModel>();
            // The command toggles, so it runs only when the filter is hidden.
            if (!bulk.FilterVisible)
            {
                bulk.ToggleFilterCommand.Execute(null);
            }
            bulk.DisplayReferenceFilterCommand.Execute(null);

            // No reference starts with "zz": closing returns cancelled and nothing is filtered.
            var searching = bulk.SelectReferenceFilterCommand.ExecuteAsync();
            var search = await run.WaitFor<SearchCatalogViewModel>();
            search.FilterValue = "zz";
            // The wait ends once the search has finished and found nothing.
            await WaitUntil(() => !search.InProgress && !search.HasValues);
            Assert.Empty(search.Values);
            await search.CloseCommand.ExecuteAsync();
            await searching;
            Assert.False(bulk.HasReferenceValue);
            // With no reference chosen, the list keeps both offered rows.
            Assert.Equal(2, bulk.SiteDevicesBulkInsert.Count);

            // By nameplate, each brand is offered once; "Other brand" implies the range that a switchboard
            // and a circuit breaker share, and then its type.
            bulk.DisplayNameplateFilterCommand.Execute(null);
            searching = bulk.SelectBrandFilterCommand.ExecuteAsync();
            search = await run.WaitFor<SearchCatalogViewModel>();
            // Values.Count > 1 waits until both brands have loaded, not just the first.
            await WaitUntil(() => !search.InProgress && search.Values.Count > 1);
            Assert.Equal(new[] { "Other brand", "Volta Electric" }, search.Values.Select(v => v.DisplayedLabel));
            search.SelectedValue = search.Values.First();
            await searching;
            // Choosing the brand fills in range and type as well.
            Assert.Equal(("Other brand", "XB series", "XB160"), (bulk.BrandValue, bulk.RangeValue, bulk.TypeValue));
            bulk.BrandClearCommand.Execute(null);

            // The range "Mini 9" implies its brand and type: only circuit breakers remain offered.
            searching = bulk.SelectRangeFilterCommand.ExecuteAsync();
            search = await run.WaitFor<SearchCatalogViewModel>();
            search.FilterValue = "mini";
            // Waiting for exactly one value makes sure the "mini" filter has been applied.
            await WaitUntil(() => !search.InProgress && search.Values.Count == 1);
            search.SelectedValue = search.Values.Single();
            await searching;
            Assert.Equal(("Volta Electric", "Mini 9", "MN9 C curve"), (bulk.BrandValue, bulk.RangeValue, bulk.TypeValue));
            Assert.Equal("CIRCUIT_BREAKER", bulk.SiteDevicesBulkInsert.Single().DeviceTypeCode);

            // The type cleared on the screen's thread, brand and range still narrow the list, which
            // is rebuilt on that thread, the one its bindings use.
            var rebuiltOn = new List<int>();
            bulk.SiteDevicesBulkInsert.CollectionChanged += (sender, e) => rebuiltOn.Add(Environment.CurrentManagedThreadId);
            // A thread of its own plays the screen's thread; the handler records the thread of
            // each change so the rebuild can be checked against it.
            var screen = new Thread(() => bulk.TypeClearCommand.Execute(null));
            screen.Start();
            screen.Join();
            Assert.NotEmpty(rebuiltOn);
            Assert.All(rebuiltOn, thread => Assert.Equal(screen.ManagedThreadId, thread));
            Assert.Equal("CIRCUIT_BREAKER", bulk.SiteDevicesBulkInsert.Single().DeviceTypeCode);
            // Clearing the brand too leaves no filter, so both rows return.
            bulk.BrandClearCommand.Execute(null);
            Assert.Equal(2, bulk.SiteDevicesBulkInsert.Count);

            // Cancelling with counts entered asks first.
            bulk.SiteDevicesBulkInsert.First().PlusCount.Execute(null);
            // The first cancel is answered "no", so the screen stays; the second cancel closes it.
            run.Dialogs.ConfirmAnswers.Enqueue(false);
            await bulk.CancelCommand.ExecuteAsync();
            Assert.Same(bulk, run.Navigation.CurrentViewModel);
            await bulk.CancelCommand.ExecuteAsync();
            await opening;
            Assert.Same(tree, run.Navigation.CurrentViewModel);
            // The two rows are the root and the switchboard: the cancelled insert added nothing.
            Assert.Equal(2, tree.Devices.Count);
        }

        [Fact]
        public async Task TheTreeMenuMarksTheSiteDoneOpensADeviceAndThePreReportThenClosesToTheSavedSite()
        {
            var (run, tree) = await OpenNewSiteTree();
            var diagnostics = Mvx.IoCProvider.Resolve<IDiagnosticsService>();
            var diagnosticId = Mvx.IoCProvider.Resolve<IDevicesService>().GetById(tree.Devices.Single().Id).DiagnosticId;

            // On a temporary site the state toggles: done after confirmation, then back to new.
            await tree.ChangeDiagnosticStateCommand.ExecuteAsync();
            // The first toggle marks the diagnostic done and the second sets it back to new, as
            // stored by IDiagnosticsService.
            Assert.Equal((int)DiagnosticState.Completed, diagnostics.GetById(diagnosticId).DiagnosticState);
            await tree.ChangeDiagnosticStateCommand.ExecuteAsync();
            Assert.Equal((int)DiagnosticState.New, diagnostics.GetById(diagnosticId).DiagnosticState);

            await tree.ShowDeviceDetailCommand.ExecuteAsync(tree.Devices.Single());
            // Each detail screen is opened and closed again to come back to the tree.
            await run.Navigation.Close(await run.WaitFor<DeviceDetailViewModel>());
            await tree.NavigateToExportPdfPageCommand.ExecuteAsync();
            await run.Navigation.Close(await run.WaitFor<ExportPdfViewModel>());

            // Execute does not wait, so the detail screen is awaited by polling.
            tree.ClosingRequestedCommand.Execute(null);
            var detail = await run.WaitFor<SiteDetailViewModel>();
            await detail.CloseCommand.ExecuteAsync();
            var sites = await run.WaitFor<SitesListViewModel>();
            // The list is reloaded so that it shows the site just saved.
            await sites.LoadSites();
            Assert.Equal("Test plant", sites.Sites.Single().Name);
        }

        private static async Task WaitUntil(System.Func<bool> condition)
        {
            // The condition is polled up to 100 times, 50 ms apart, about 5 s in all; the last
            // assert then fails if it still does not hold.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }
    }
}
